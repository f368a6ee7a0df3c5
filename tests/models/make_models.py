#!/usr/bin/python3
"""Tiny stand-in ONNX models for ParkingCapture (the real weights cannot be had here).

Run with Debian's python (apt: python3-onnx):  /usr/bin/python3 tests/models/make_models.py [outdir]
Writes yolo26m-seg.onnx, rtdetr-l.onnx, plate_detect.onnx, plate_ocr.onnx, charset.txt (default: beside
this script). Copy them next to ParkingCapture.exe. The loaders (EdgeDetector, RtdetrDetector, EdgeLpr) are
unchanged; every output is computed from the input pixels with plain ONNX ops (no stored weights).

HOW TO DRAW INPUTS (colours are B,G,R as OpenCV writes them; background dark, e.g. (30,30,30)):
* CAR = a filled rectangle of a saturated colour: one channel >= 180, the other two <= 60, e.g. red
  (0,0,220), green (0,220,0) or blue (220,0,0). Up to 3 cars, one per colour (red/green/blue each give one
  detection, class 2 "car", conf 0.9, box = that colour's pixel extent, mask = its pixels). Grey, white,
  yellow, black and the letterbox grey are never cars, so draw space lines in white/yellow/grey.
  yolo26m-seg.onnx -> output0 [1,300,38] (x1,y1,x2,y2,conf,cls,32 coefs; end2end) + output1 [1,32,160,160].
  A space polygon lying under a car is occupied (overlap/mask-area >= threshold); EditorForm's detect, the
  capture's edge.Detect, DetectVehicles (plate loop, gate tracker, lpr-test) all see it.
* DIM CAR = same but the main channel only ~100 (e.g. (0,0,100), others 0): YOLO misses it (gamma 0.6
  darkens it below the bar) but rtdetr-l.onnx sees it -> RtdetrDetector.FillMisses marks the space.
  rtdetr-l.onnx: [1,3,640,640] -> [1,300,6] (cx,cy,w,h normalised, conf 0.9, cls 2); bar 0.2 on raw pixels.
* PLATE = a pure white (255,255,255) rectangle, drawn INSIDE a car (or alone on a dark image), nothing else
  white near it. plate_detect.onnx: [1,3,320,320] -> [1,1,6] (cx,cy,w,h /320, conf 0.9 if white present).
  Plate layout in units u = plate height / 9 (u >= 6 px; plates 10*u-20*u wide read best):
    rows: 1u white margin, 7 "bit bands" of 1u each (band 0 on top), 1u white margin;
    columns: 1u white margin, then per character a 1u-wide ink column followed by a 1u white gap.
  A character's ink column is black (0,0,0) in the bands of its code's 1-bits: code = (index of the
  character in charset.txt) + 1, written in 7 bits, band 0 = 64 ... band 6 = 1.
  e.g. "12가3456": '1'=2 -> band 5; '2'=3 -> bands 5,6; '가'=11 (0001011) -> bands 3,5,6;
  '3'=4 -> band 4; '4'=5 -> 4,6; '5'=6 -> 4,5; '6'=7 -> 4,5,6. Plate 9u tall, 15u wide.
  Black ink reads with conf ~0.99; grey ink ~(150,150,150) ~0.7; ~(190,190,190) < 0.4 (rejected by EdgeLpr).
  plate_ocr.onnx: [1,1,96,192] -> logits [1,64,len(charset)+1], blank = last index (greedy CTC).
  `lpr-test img` (car with plate), `lpr-test plate.png ocr` (image = the plate alone), `vote` (a video of
  such frames) all print the read plate. charset.txt: one line, digits then Hangul, no separators.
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
        s.nodes, s.inits, s.n = [], [], 0

    def c(s, v, dt=np.float32):
        s.n += 1; name = f"c{s.n}"
        s.inits.append(NH.from_array(np.array(v, dtype=dt), name)); return name

    def op(s, t, *ins, **kw):
        s.n += 1; out = f"t{s.n}"
        s.nodes.append(H.make_node(t, list(ins), [out], **kw)); return out

    def save(s, path, ins, outs, renames):
        for src, dst in renames:  # give the graph outputs their public names
            s.nodes.append(H.make_node("Identity", [src], [dst]))
        m = H.make_model(H.make_graph(s.nodes, os.path.basename(path), ins, outs, s.inits),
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
    idx = g.op("Cast", g.op("Range", g.c(0, np.int64), n, g.c(1, np.int64)), to=F)   # [n]
    nf = g.op("Cast", n, to=F)
    hi = g.op("ReduceMax", g.op("Mul", m, g.op("Add", idx, g.c(1.0))), axes=[axis], keepdims=1)
    lo = g.op("Sub", nf, g.op("ReduceMax", g.op("Mul", m, g.op("Sub", nf, idx)), axes=[axis], keepdims=1))
    return lo, hi, g.op("ReduceMax", m, axes=[axis], keepdims=1)


def boxes(g, m):
    """m: [1,C,H,W] 0/1 -> x1,y1,x2,y2,present each [1,C,1] in pixels."""
    shp = g.op("Shape", m)
    hh = g.op("Gather", shp, g.c(2, np.int64)); ww = g.op("Gather", shp, g.c(3, np.int64))
    x1, x2, pres = extent(g, g.op("ReduceMax", m, axes=[2], keepdims=0), 2, ww)
    y1, y2, _ = extent(g, g.op("ReduceMax", m, axes=[3], keepdims=0), 2, hh)
    return x1, y1, x2, y2, pres


def saturated(g, x, bar):
    """x: [1,3,H,W] RGB -> per channel 0/1 map of 'this channel exceeds both others by > bar'."""
    r, gg, b = (g.op("Slice", x, g.c([i], np.int64), g.c([i + 1], np.int64), g.c([1], np.int64)) for i in range(3))
    others = g.op("Concat", g.op("Max", gg, b), g.op("Max", r, b), g.op("Max", r, gg), axis=1)
    return g.op("Cast", g.op("Greater", g.op("Sub", x, others), g.c(bar)), to=F)


def pad_rows(g, t, n, total):
    """[1,n,K] -> [1,total,K] with zero rows (so the loaders see 300 queries)."""
    return g.op("Pad", t, g.c([0, 0, 0, 0, total - n, 0], np.int64))


def yolo(path):
    g = G()
    m = opening(g, saturated(g, "images", 0.3))                       # [1,3,H,W]
    x1, y1, x2, y2, pres = boxes(g, m)
    conf = g.op("Mul", pres, g.c(0.9))
    cls = g.c(np.full((1, 3, 1), 2.0))
    coef = g.c(np.eye(3, 32)[None] * 1.0)                              # det c uses prototype channel c
    det = g.op("Concat", x1, y1, x2, y2, conf, cls, coef, axis=2)      # [1,3,38]
    det = pad_rows(g, det, 3, 300)
    small = g.op("Resize", m, "", "", g.c([1, 3, 160, 160], np.int64), mode="linear")
    logit = g.op("Mul", g.op("Sub", small, g.c(0.5)), g.c(20.0))      # sigmoid -> ~0/1
    proto = g.op("Pad", logit, g.c([0, 0, 0, 0, 0, 29, 0, 0], np.int64))
    vi = H.make_tensor_value_info
    g.save(path, [vi("images", F, [1, 3, "height", "width"])],
           [vi("output0", F, [1, 300, 38]), vi("output1", F, [1, 32, 160, 160])],
           [(det, "output0"), (proto, "output1")])


def rtdetr(path):
    g = G()
    x1, y1, x2, y2, pres = boxes(g, opening(g, saturated(g, "images", 0.2)))
    s = g.c(1 / 640.0); half = g.c(0.5)
    cx = g.op("Mul", g.op("Mul", g.op("Add", x1, x2), half), s)
    cy = g.op("Mul", g.op("Mul", g.op("Add", y1, y2), half), s)
    w = g.op("Mul", g.op("Sub", x2, x1), s); h = g.op("Mul", g.op("Sub", y2, y1), s)
    det = g.op("Concat", cx, cy, w, h, g.op("Mul", pres, g.c(0.9)), g.c(np.full((1, 3, 1), 2.0)), axis=2)
    vi = H.make_tensor_value_info
    g.save(path, [vi("images", F, [1, 3, 640, 640])], [vi("output0", F, [1, 300, 6])],
           [(pad_rows(g, det, 3, 300), "output0")])


def plate_det(path):
    g = G()
    white = g.op("Cast", g.op("Greater", g.op("ReduceMin", "images", axes=[1], keepdims=1), g.c(0.7)), to=F)
    x1, y1, x2, y2, pres = boxes(g, opening(g, white))                 # [1,1,1] each
    s = g.c(1 / 320.0); half = g.c(0.5)
    det = g.op("Concat", g.op("Mul", g.op("Mul", g.op("Add", x1, x2), half), s),
               g.op("Mul", g.op("Mul", g.op("Add", y1, y2), half), s),
               g.op("Mul", g.op("Sub", x2, x1), s), g.op("Mul", g.op("Sub", y2, y1), s),
               g.op("Mul", pres, g.c(0.9)), g.c(np.zeros((1, 1, 1))), axis=2)   # [1,1,6]
    vi = H.make_tensor_value_info
    g.save(path, [vi("images", F, [1, 3, 320, 320])], [vi("output0", F, [1, 1, 6])], [(det, "output0")])


def plate_ocr(path):
    g = G()
    n = len(CHARSET)
    x = "image"                                                        # [1,1,96,192] grey 0..1, black pad
    white = g.op("Cast", g.op("Greater", x, g.c(0.6)), to=F)
    colp = g.op("ReduceMax", white, axes=[2], keepdims=1)              # [1,1,1,192] column touches plate
    top, bot, _ = extent(g, g.op("ReduceMax", white, axes=[3], keepdims=0), 2, g.c(96, np.int64))
    frac = g.c([(k + 1.5) / (NB + 2) for k in range(NB)])              # band centres
    rows = g.op("Add", top, g.op("Mul", g.op("Sub", bot, top), frac))  # [1,1,NB]
    rows = g.op("Cast", g.op("Reshape", rows, g.c([NB], np.int64)), to=TP.INT64)
    dark = g.op("Sub", g.c(1.0), g.op("Gather", x, rows, axis=2))      # [1,1,NB,192]
    ink = g.op("ReduceMax", dark, axes=[2], keepdims=1)                # [1,1,1,192]
    active = g.op("Mul", colp, g.op("Cast", g.op("Greater", ink, g.c(0.25)), to=F))
    sgn = g.op("Sub", g.op("Mul", g.op("Cast", g.op("Greater", dark, g.op("Mul", ink, g.c(0.5))), to=F),
                           g.c(2.0)), g.c(1.0))                        # +-1 per band
    inks = g.op("MaxPool", ink, kernel_shape=[1, 5], pads=[0, 2, 0, 2])   # ink of +-2 px neighbours
    # code bits of char i: floor((i+1) / 2^(NB-1-k)) mod 2 -> +-1 matrix [NB, n]
    pw = g.c([[2.0 ** (NB - 1 - k)] for k in range(NB)])
    bits = g.op("Mod", g.op("Floor", g.op("Div", g.c(np.arange(1, n + 1)[None] * 1.0), pw)), g.c(2.0), fmod=1)
    codes = g.op("Sub", g.op("Mul", bits, g.c(2.0)), g.c(1.0))
    sgn_t = g.op("Transpose", g.op("Squeeze", sgn, g.c([0, 1], np.int64)), perm=[1, 0])   # [192,NB]
    match = g.op("MatMul", sgn_t, codes)                               # [192,n] = NB for exact code
    act = g.op("Reshape", active, g.c([192, 1], np.int64))
    scale = g.op("Mul", g.op("Reshape", inks, g.c([192, 1], np.int64)), g.c(4.0))
    chars = g.op("Mul", g.op("Mul", match, act), scale)
    blank = g.op("Mul", g.op("Sub", g.c(1.0), act), g.c(4.0 * NB))
    logits = g.op("Concat", chars, blank, axis=1)                      # [192,n+1]
    logits = g.op("Slice", logits, g.c([1], np.int64), g.c([192], np.int64), g.c([0], np.int64), g.c([3], np.int64))
    logits = g.op("Unsqueeze", logits, g.c([0], np.int64))             # [1,64,n+1]
    vi = H.make_tensor_value_info
    g.save(path, [vi("image", F, [1, 1, 96, 192])], [vi("logits", F, [1, 64, n + 1])], [(logits, "logits")])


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
