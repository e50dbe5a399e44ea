#!/usr/bin/python3
# Stand-in for the maker's outside Python random-forest program
# (Welbetor.MIMEZA.ML.Tools.LANNOVEXPyLib.exe for Train, Welbetor.FDV.ML.Tools.LANNOVEXPyLib.exe
# for Evaluate), written from its callers ProcCmd_RFTrain / ProcCmd_RandomForestEvaluate,
# SizCaTaskRegression.CalModelFactor and RF_Output. Not the original; real work via scikit-learn.
# Usage: "RandomForestRegressor" "Train|Evaluate" in.csv out.csv importance.csv model.pkl.cmp ex index
import csv, gzip, os, pickle, sys

import numpy as np
from sklearn.ensemble import RandomForestRegressor


def read_csv(path):
    with open(path, newline="", encoding="utf-8-sig") as f:
        rows = [r for r in csv.reader(f) if r]
    if not rows:
        raise ValueError("empty input: %s" % path)
    header, body = rows[0], rows[1:]
    for n, r in enumerate(body, 2):
        if len(r) != len(header):
            raise ValueError("%s line %d: %d fields, header has %d" % (path, n, len(r), len(header)))
    return header, body


def matrix(header, body, cols, path):
    missing = [c for c in cols if c not in header]
    if missing:
        raise ValueError("%s: missing column(s) %s" % (path, ", ".join(missing)))
    idx = [header.index(c) for c in cols]
    try:
        x = np.array([[float(r[i]) for i in idx] for r in body], dtype=float)
    except ValueError as e:
        raise ValueError("%s: non-numeric value (%s)" % (path, e))
    if not np.isfinite(x).all():
        raise ValueError("%s: empty, NaN or infinite value in %s" % (path, ", ".join(cols)))
    return x.reshape(len(body), len(cols))


def write_scored(path, header, body, pred):
    # RF_Output.Read: naive Split(','), keeps columns up to and including ScoredLabel.
    with open(path, "w", newline="", encoding="utf-8") as f:
        f.write(",".join(header + ["ScoredLabel"]) + "\n")
        for r, p in zip(body, pred):
            f.write(",".join(r + [repr(float(p))]) + "\n")


def main(argv):
    if len(argv) != 8 or argv[0] != "RandomForestRegressor" or argv[1] not in ("Train", "Evaluate"):
        raise ValueError('usage: "RandomForestRegressor" "Train|Evaluate" in out importance model ex index')
    _, mode, inp, out, imp, model, ex, index = argv
    header, body = read_csv(inp)
    if mode == "Train":
        feats = [c for c in header if c not in (ex, index)]
        if ex not in header or not feats or not body:
            raise ValueError("%s: need rows, ex column '%s' and at least one feature column" % (inp, ex))
        x, y = matrix(header, body, feats, inp), matrix(header, body, [ex], inp).ravel()
        rf = RandomForestRegressor(n_estimators=100, random_state=0).fit(x, y)
        with gzip.open(model + ".tmp", "wb") as f:
            pickle.dump({"model": rf, "features": feats, "ex": ex, "index": index}, f)
        os.replace(model + ".tmp", model)
        with open(imp, "w", newline="", encoding="utf-8") as f:  # header row, then name,value
            f.write("Feature,Importance\n")
            for c, v in zip(feats, rf.feature_importances_):
                f.write("%s,%s\n" % (c, repr(float(v))))
        print("Train done: %d rows, %d features" % (len(body), len(feats)))
    else:
        with gzip.open(model, "rb") as f:
            saved = pickle.load(f)
        pred = saved["model"].predict(matrix(header, body, saved["features"], inp)) if body else []
        write_scored(out, header, body, pred)
        print("Evaluate done: %d rows" % len(body))


if __name__ == "__main__":
    try:
        main(sys.argv[1:])
    except Exception as e:
        sys.stderr.write("LANNOVEXPyLib stand-in: %s: %s\n" % (type(e).__name__, e))
        sys.exit(1)
