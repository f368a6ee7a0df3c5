#!/usr/bin/python3
"""Tiny stand-in ONNX models for ParkingCapture's real loaders (the product weights cannot be had here).

/usr/bin/python3 tests/models/make_models.py [outdir]  (Debian python3-onnx) writes yolo26m-seg.onnx,
rtdetr-l.onnx, plate_detect.onnx, plate_ocr.onnx, charset.txt (default: beside this file); copy them next to
ParkingCapture.exe. All outputs are computed from the input pixels by plain ONNX ops (no weights).

WHAT TO DRAW (B,G,R colours as OpenCV takes them; dark background, e.g. (30,30,30)):
CAR: filled rectangle, one channel >= 180, the other two <= 60: red (0,0,220), green (0,220,0) or blue
  (220,0,0); one car per colour (each colour = one detection: class 2 car, conf 0.9, box = extent of that
  colour, mask = its pixels). Grey/white/yellow/black are never cars (draw lot lines yellow or grey).
  yolo26m-seg: images [1,3,H,W] -> output0 [1,300,38] (x1,y1,x2,y2,conf,cls,32 coefs; end2end), output1
  [1,32,160,160]. A space under a car is occupied (editor detect, capture); DetectVehicles sees the car.
DIM CAR: main channel ~100, others 0 (e.g. (100,0,0)), a colour no bright car uses: YOLO misses it (gamma
  0.6), rtdetr-l sees it, so RtdetrDetector.FillMisses fills its space. rtdetr-l: images [1,3,640,640] ->
  output0 [1,300,6] (cx,cy,w,h normalised, conf 0.9, cls 2).
PLATE: pure white (255,255,255) rectangle inside a car (or alone on a dark image). plate_detect: images
  [1,3,320,320] -> output0 [1,3,6] (cx,cy,w,h /320, conf 0.9/0.89/0.88): white blobs split into runs of
  white columns, left to right. Keep other white things away: EdgeLpr searches x1/x2/x3.2 the car (or
  space) box, so a space near a plated car also "has" that plate.
  Layout in u = plate height / 9 (u >= 6 px): rows = 1u white, 7 bit bands of 1u (band 0 on top), 1u white;
  columns = 1u white, then per character a 1u ink column and a 1u white gap (plate 9u x (2n+1)u).
  A character's column is black in the bands of the 1-bits of code = (its index in charset.txt) + 1,
  7 bits, band 0 = 64 ... band 6 = 1. "12가3456": 1=2: band 5 | 2=3: 5,6 | 가=11: 3,5,6 | 3=4: 4 |
  4=5: 4,6 | 5=6: 4,5 | 6=7: 4,5,6. Conf (min char softmax): black ink ~0.998, grey ink 150 ~0.78,
  190 ~0.44, 200 ~0.34, 215 ~0.2 (read, then dropped by EdgeLpr's 0.4 bar), >= 235 no read.
  plate_ocr: image [1,1,96,192] -> logits [1,64,len(charset)+1], blank = last index (greedy CTC).
  `lpr-test car.jpg`, `lpr-test plate.jpg ocr` (image = plate alone), `lpr-test clip.avi vote` (>= 2
  frames) print the plate. charset.txt: one line, digits then Hangul, no separators.
"""
import os, sys
import numpy as np
import onnx
from onnx import TensorProto as TP, helper as H, numpy_helper as NH

CHARSET = ("0123456789가나다라마거너더러머버서어저고노도로모보소오조구누두루무부수우주아바사자배하허호"
           "육해공국합울산대인천광전세종경기강원충북남제")
NB = 7  # bit bands -> up to 127 codes
F = TP.FLOAT


class G:
    """Minimal graph builder: g.op('Add', a, b) returns the new tensor name."""
    def __init__(s):
        s.nodes, s.inits, s.n, s.k = [], [], 0, {}

    def c(s, v, dt=np.float32):  # constant initializer, shared by value
        a = np.array(v, dtype=dt); key = (a.dtype.str, a.shape, a.tobytes())
        if key not in s.k:
            s.k[key] = f"c{len(s.k)}"; s.inits.append(NH.from_array(a, s.k[key]))
        return s.k[key]

    def i(s, *v):  # int64 1-D constant
        return s.c(list(v), np.int64)

    def s(s, v):  # int64 scalar constant
        return s.c(v, np.int64)

    def op(s, t, *ins, **kw):
        s.n += 1; out = f"t{s.n}"
        s.nodes.append(H.make_node(t, list(ins), [out], **kw)); return out

    def save(s, path, ins, outs):
        """ins/outs: (name, shape[, source tensor]) -- outputs get their public names via Identity."""
        for o in outs:
            s.nodes.append(H.make_node("Identity", [o[2]], [o[0]]))
        vi = lambda o: H.make_tensor_value_info(o[0], F, o[1])
        m = H.make_model(H.make_graph(s.nodes, os.path.basename(path), [vi(o) for o in ins],
                                      [vi(o) for o in outs], s.inits),
                         opset_imports=[H.make_opsetid("", 17)], producer_name="parkingcapture-tests")
        m.ir_version = 8
        onnx.checker.check_model(m)
        onnx.save(m, path)


def opening(g, m):
    """3x3 erode then dilate (removes stray pixels) on a 0/1 [1,C,H,W] map."""
    ero = g.op("Sub", g.c(1.0), g.op("MaxPool", g.op("Sub", g.c(1.0), m), kernel_shape=[3, 3], pads=[1, 1, 1, 1]))
    return g.op("MaxPool", ero, kernel_shape=[3, 3], pads=[1, 1, 1, 1])


def extent(g, m, axis, n):
    """m: [1,C,n] 0/1 profile -> (first index, last index + 1, present) each [1,C,1]."""
    idx = g.op("Cast", g.op("Range", g.s(0), n, g.s(1)), to=F)   # [n]
    nf = g.op("Cast", n, to=F)
    hi = g.op("ReduceMax", g.op("Mul", m, g.op("Add", idx, g.c(1.0))), axes=[axis], keepdims=1)
    lo = g.op("Sub", nf, g.op("ReduceMax", g.op("Mul", m, g.op("Sub", nf, idx)), axes=[axis], keepdims=1))
    return lo, hi, g.op("ReduceMax", m, axes=[axis], keepdims=1)


def boxes(g, m):
    """m: [1,C,H,W] 0/1 -> x1,y1,x2,y2,present each [1,C,1] in pixels."""
    shp = g.op("Shape", m)
    hh, ww = (g.op("Gather", shp, g.s(a)) for a in (2, 3))
    x1, x2, pres = extent(g, g.op("ReduceMax", m, axes=[2], keepdims=0), 2, ww)
    y1, y2, _ = extent(g, g.op("ReduceMax", m, axes=[3], keepdims=0), 2, hh)
    return x1, y1, x2, y2, pres


def saturated(g, x, bar):
    """x: [1,3,H,W] RGB -> per channel 0/1 map of 'this channel exceeds both others by > bar'."""
    r, gg, b = (g.op("Slice", x, g.i(i), g.i(i + 1), g.i(1)) for i in range(3))
    others = g.op("Concat", g.op("Max", gg, b), g.op("Max", r, b), g.op("Max", r, gg), axis=1)
    return g.op("Cast", g.op("Greater", g.op("Sub", x, others), g.c(bar)), to=F)


def cxcywh(g, x1, y1, x2, y2, side):
    """pixel corners -> [cx, cy, w, h] normalised by side."""
    k, h = g.c(1.0 / side), g.c(0.5)
    return ([g.op("Mul", g.op("Mul", g.op("Add", a, b), h), k) for a, b in ((x1, x2), (y1, y2))]
            + [g.op("Mul", g.op("Sub", b, a), k) for a, b in ((x1, x2), (y1, y2))])


def pad_rows(g, t, n, total):
    """[1,n,K] -> [1,total,K] with zero rows (so the loaders see 300 queries)."""
    return g.op("Pad", t, g.i(0, 0, 0, 0, total - n, 0))


def yolo(path):
    g = G()
    m = opening(g, saturated(g, "images", 0.3))                       # [1,3,H,W]
    x1, y1, x2, y2, pres = boxes(g, m)
    conf = g.op("Mul", pres, g.c(0.9))
    cls = g.c(np.full((1, 3, 1), 2.0))
    coef = g.c(np.eye(3, 32)[None] * 1.0)                              # det c uses prototype channel c
    det = g.op("Concat", x1, y1, x2, y2, conf, cls, coef, axis=2)      # [1,3,38]
    det = pad_rows(g, det, 3, 300)
    small = g.op("Resize", m, "", "", g.i(1, 3, 160, 160), mode="linear")
    logit = g.op("Mul", g.op("Sub", small, g.c(0.5)), g.c(20.0))      # sigmoid -> ~0/1
    proto = g.op("Pad", logit, g.i(0, 0, 0, 0, 0, 29, 0, 0))
    g.save(path, [("images", [1, 3, "height", "width"])],
           [("output0", [1, 300, 38], det), ("output1", [1, 32, 160, 160], proto)])


def rtdetr(path):
    g = G()
    x1, y1, x2, y2, pres = boxes(g, opening(g, saturated(g, "images", 0.2)))
    det = g.op("Concat", *cxcywh(g, x1, y1, x2, y2, 640), g.op("Mul", pres, g.c(0.9)), g.c(np.full((1, 3, 1), 2.0)), axis=2)
    g.save(path, [("images", [1, 3, 640, 640])], [("output0", [1, 300, 6], pad_rows(g, det, 3, 300))])


def plate_det(path, K=3):
    """White blobs, split into runs of white columns (left to right): up to K plate candidates."""
    g = G()
    white = g.op("Cast", g.op("Greater", g.op("ReduceMin", "images", axes=[1], keepdims=1), g.c(0.7)), to=F)
    wm = opening(g, white)                                             # [1,1,320,320]
    colp = g.op("ReduceMax", wm, axes=[2], keepdims=0)                 # [1,1,320]
    idx = g.op("Cast", g.op("Range", g.s(0), g.s(320), g.s(1)), to=F)
    n320, start, rows = g.s(320), g.c(-1.0), []
    for k in range(K):
        avail = g.op("Mul", colp, g.op("Cast", g.op("Greater", idx, start), to=F))
        x1, _, pres = extent(g, avail, 2, n320)                        # first white column of this run
        gap = g.op("Mul", g.op("Sub", g.c(1.0), colp), g.op("Cast", g.op("Greater", idx, x1), to=F))
        x2, _, _ = extent(g, gap, 2, n320)                             # first non-white column after it
        inrun = g.op("Mul", g.op("Cast", g.op("Less", idx, x2), to=F), g.op("Cast", g.op("Less", g.op("Sub", x1, g.c(0.5)), idx), to=F))
        y1, y2, _ = extent(g, g.op("ReduceMax", g.op("Mul", wm, g.op("Unsqueeze", inrun, g.i(2))),
                                   axes=[3], keepdims=0), 2, n320)
        rows.append(g.op("Concat", *cxcywh(g, x1, y1, x2, y2, 320), g.op("Sub", g.op("Mul", pres, g.c(0.9)), g.c(0.01 * k)), g.c(np.zeros((1, 1, 1))), axis=2))
        start = g.op("Sub", x2, g.c(0.5))
    g.save(path, [("images", [1, 3, 320, 320])], [("output0", [1, K, 6], g.op("Concat", *rows, axis=1))])


def plate_ocr(path):
    g = G()
    n = len(CHARSET)
    x = "image"                                                        # [1,1,96,192] grey 0..1, black pad
    white = g.op("Cast", g.op("Greater", x, g.c(0.6)), to=F)
    top, bot, _ = extent(g, g.op("ReduceMax", white, axes=[3], keepdims=0), 2, g.s(96))
    frac = g.c([0.5 / 9, 8.5 / 9] + [(k + 1.5) / 9 for k in range(NB)])   # margins, band centres
    rows = g.op("Add", top, g.op("Mul", g.op("Sub", bot, top), frac))  # [1,1,2+NB]
    rows = g.op("Cast", g.op("Reshape", rows, g.i(NB + 2)), to=TP.INT64)
    smp = g.op("Gather", x, rows, axis=2)                              # [1,1,2+NB,192]
    ref = g.op("ReduceMin", g.op("Slice", smp, g.i(0), g.i(2), g.i(2)),
               axes=[2], keepdims=1)                                   # white margins above/below
    dark = g.op("Sub", ref, g.op("Slice", smp, g.i(2), g.i(NB + 2), g.i(2)))
    ink = g.op("ReduceMax", dark, axes=[2], keepdims=1)                # [1,1,1,192]
    active = g.op("Mul", g.op("Cast", g.op("Greater", ref, g.c(0.6)), to=F),
                  g.op("Cast", g.op("Greater", ink, g.c(0.12)), to=F))
    sgn = g.op("Sub", g.op("Mul", g.op("Cast", g.op("Greater", dark, g.op("Mul", ink, g.c(0.5))), to=F),
                           g.c(2.0)), g.c(1.0))                        # +-1 per band
    inks = g.op("MaxPool", ink, kernel_shape=[1, 5], pads=[0, 2, 0, 2])   # ink of +-2 px neighbours
    # code bits of char i: floor((i+1) / 2^(NB-1-k)) mod 2 -> +-1 matrix [NB, n]
    pw = g.c([[2.0 ** (NB - 1 - k)] for k in range(NB)])
    bits = g.op("Mod", g.op("Floor", g.op("Div", g.c(np.arange(1, n + 1)[None] * 1.0), pw)), g.c(2.0), fmod=1)
    codes = g.op("Sub", g.op("Mul", bits, g.c(2.0)), g.c(1.0))
    sgn_t = g.op("Transpose", g.op("Squeeze", sgn, g.i(0, 1)), perm=[1, 0])   # [192,NB]
    match = g.op("MatMul", sgn_t, codes)                               # [192,n] = NB for exact code
    act = g.op("Reshape", active, g.i(192, 1))
    scale = g.op("Mul", g.op("Reshape", inks, g.i(192, 1)), g.c(4.0))
    chars = g.op("Mul", g.op("Mul", match, act), scale)
    blank = g.op("Mul", g.op("Sub", g.c(1.0), act), g.c(4.0 * NB))
    logits = g.op("Concat", chars, blank, axis=1)                      # [192,n+1]
    logits = g.op("Slice", logits, g.i(1), g.i(192), g.i(0), g.i(3))
    logits = g.op("Unsqueeze", logits, g.i(0))             # [1,64,n+1]
    g.save(path, [("image", [1, 1, 96, 192])], [("logits", [1, 64, n + 1], logits)])


if __name__ == "__main__":
    out = sys.argv[1] if len(sys.argv) > 1 else os.path.dirname(os.path.abspath(__file__))
    os.makedirs(out, exist_ok=True)
    yolo(os.path.join(out, "yolo26m-seg.onnx"))
    rtdetr(os.path.join(out, "rtdetr-l.onnx"))
    plate_det(os.path.join(out, "plate_detect.onnx"))
    plate_ocr(os.path.join(out, "plate_ocr.onnx"))
    with open(os.path.join(out, "charset.txt"), "w", encoding="utf-8") as f:
        f.write(CHARSET + "\n")
    print("models written to", out)
