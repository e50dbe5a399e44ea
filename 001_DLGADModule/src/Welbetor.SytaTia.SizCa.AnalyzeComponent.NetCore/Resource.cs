/*
 * Holds fixed English display strings as get-only properties that return literals, with no culture
 * lookup, so every read yields the same text.
 */
namespace Welbetor.SytaTia.SizCa.Resource.NetStandard
{
    /// <summary>
    /// 表示文字列
    /// </summary>
    public static class Resource
    {
        /// <summary>
        /// Most name values equal the property suffix, but casing and wording can differ, as with
        /// Name_Polarbear and Name_Rhinocerosbeetle below, so match on the returned text.
        /// </summary>
        public static string Name_Arikui => "Arikui";
        public static string Name_BrownBear => "BrownBear";
        public static string Name_BrownBear2 => "BrownBear2";
        public static string Name_Cargamo => "Cargamo";
        public static string Name_Cargamo2 => "Cargamo2";
        public static string Name_Deer => "Deer";
        public static string Name_Egret => "Egret";
        public static string Name_Egret2 => "Egret2";
        public static string Name_Giraffe => "Giraffe";
        public static string Name_Hedgehog => "Hedgehog";
        public static string Name_Hedgehog2 => "Hedgehog2";
        public static string Name_Kanahebi => "Kanahebi";
        public static string Name_Kangaroo => "Kangaroo";
        public static string Name_Kasago => "Kasago";
        public static string Name_Koala => "Koala";
        public static string Name_Morumoto => "Morumoto";
        public static string Name_Nishikiebi => "Nishikiebi";
        public static string Name_Oyabicha => "Oyabicha";
        public static string Name_Panda => "Panda";
        /// <summary>
        /// Returns "PolarBear" with a capital B, unlike the property name.
        /// </summary>
        public static string Name_Polarbear => "PolarBear";
        public static string Name_Polarbear2 => "PolarBear2";
        /// <summary>
        /// The value is the shorter "Beetle", not the property suffix.
        /// </summary>
        public static string Name_Rhinocerosbeetle => "Beetle";
        public static string Name_Sai => "Sai";
        public static string Name_Sunfish => "Sunfish";
        public static string Msg_DifferentColumn => "The input files do not have the same columns.";
        public static string Msg_NotHaveData => "There is no input data.";
        public static string Msg_NotHaveOKData => "There is no normal data.";
        public static string Msg_NotHaveNGData => "There is no abnormal data.";
        /// <summary>
        /// The five package names and the five description page properties share the suffixes 1 to
        /// 5; PackageDescURL without a suffix is a separate sixth property.
        /// </summary>
        public static string PackageName1 => "Classification";
        public static string PackageName2 => "Classification of aligned series";
        public static string PackageName3 => "Classification, more methods";
        public static string PackageName4 => "One-class classification";
        public static string PackageName5 => "Regression";
        public static string PackageDescURL => "";
        public static string PackageDescURL1 => "Package1.html";
        public static string PackageDescURL2 => "Package2.html";
        public static string PackageDescURL3 => "Package3.html";
        public static string PackageDescURL4 => "Package4.html";
        public static string PackageDescURL5 => "Package5.html";
        /// <summary>
        /// A literal string, not read from assembly metadata.
        /// </summary>
        public static string VersionNumber => "1.0.0.0";
    }
}
