#!/usr/bin/python3
"""STAND-IN models for MelveVo's face AI and background blur (not the real ones).

Writes three small ONNX files with the inputs and outputs src/AI reads, computing their
answers from the pixels with ordinary ONNX ops:
  face_detection_yunet_2023mar.onnx   stands in for OpenCV Zoo's YuNet face detector (2023mar)
  face_recognition_sface_2021dec.onnx stands in for OpenCV Zoo's SFace recogniser (2021dec)
  modnet.onnx                         stands in for MODNet, the portrait matting model
For real use put those real files in models/ beside MelveVo.exe instead.

The "marker" plays a face (and the person): a saturated, pure-coloured rectangle (red, green,
blue, ...; max-min of its R,G,B 120 or more) on an unsaturated picture (grey, black,
white). Each marker is one face box with five landmarks; its hue decides who it is (hues 90
or more degrees apart are different people: red, green and blue are three); the matte is 1 on
saturated pixels.
Make markers at least 1/30 of the picture's width across, and keep that much gap between them.

Usage: /usr/bin/python3 make_models.py OUT_DIR   (needs Debian's python3-onnx)
"""
import os, sys
import numpy as np
import onnx
from onnx import helper as h, numpy_helper, TensorProto as T

S, G = 8, 80                 # stride and grid (640/8) of the one stride the detector answers
P = G + 2                    # the grid with an empty cell round it
nodes, inits = [], []

def const(name, arr):
    inits.append(numpy_helper.from_array(np.asarray(arr, np.float32 if np.asarray(arr).dtype.kind == 'f' else np.int64), name)); return name

def op(kind, ins, out, **kw):
    nodes.append(h.make_node(kind, ins, [out], **kw)); return out

def saturation(x, lo, hi):   # max-min over the colour channels, ramped to 0..1 between lo and hi
    s = op("Sub", [op("ReduceMax", [x], x + "_max", axes=[1]), op("ReduceMin", [x], x + "_min", axes=[1])], x + "_sat")
    return op("Clip", [op("Div", [op("Sub", [s, const(x + "_lo", lo)], x + "_s0"), const(x + "_w", hi - lo)], x + "_s1"),
                       const(x + "_z", 0.0), const(x + "_o", 1.0)], x + "_mask")

def save(name, inp, outs, path):
    g = h.make_graph(nodes, name, [inp], outs, inits)
    m = h.make_model(g, opset_imports=[h.make_opsetid("", 17)], ir_version=8, producer_name="melvevo-stand-in")
    onnx.checker.check_model(m); onnx.save(m, path); nodes.clear(); inits.clear()

def detector(path):
    # Coverage of each 8x8 cell, padded with empty cells; "full" cells lie inside a marker.
    m = op("AveragePool", [saturation("input", 60.0, 120.0)], "cov", kernel_shape=[S, S], strides=[S, S])
    mp = op("Pad", [m, const("pads", [0, 0, 1, 1, 0, 0, 1, 1])], "mp")
    part = op("Cast", [op("Less", [mp, const("full", 0.99)], "lt")], "part", to=T.FLOAT)
    def extent(axis, i, n):
        # Along each row (axis 3) or column (axis 2): the nearest part-covered cell at or before
        # (lo) and at or after (hi) each cell, by a max-pool of the part cells' indices over the
        # whole line. The marker holds the right part of cell lo and the left part of cell hi,
        # and padded cell j spans (j-1..j)*S, so their coverage gives its exact edges.
        k = [1, P] if axis == 3 else [P, 1]
        back, ahead = ([0, P - 1, 0, 0], [0, 0, 0, P - 1]) if axis == 3 else ([P - 1, 0, 0, 0], [0, 0, P - 1, 0])
        last = op("MaxPool", [op("Mul", [op("Add", [i, "one"], n + "i1"), part], n + "a")], n + "la", kernel_shape=k, pads=back)
        first = op("MaxPool", [op("Mul", [op("Sub", ["Pf", i], n + "ri"), part], n + "b")], n + "fa", kernel_shape=k, pads=ahead)
        lo, hi = op("Sub", [last, "one"], n + "lo"), op("Sub", ["Pf", first], n + "hi")
        cover = lambda z: op("GatherElements", [mp, op("Cast", [z], z + "n", to=T.INT64)], z + "f", axis=axis)
        return (op("Mul", [op("Sub", [lo, cover(lo)], n + "e0"), "S"], n + "0"),
                op("Mul", [op("Add", [op("Sub", [hi, "one"], n + "h1"), cover(hi)], n + "e1"), "S"], n + "1"))
    const("one", 1.0); const("Pf", float(P)); const("S", float(S)); const("invS", 1.0 / S); const("half", 0.5)
    ix, iy = const("ix", np.arange(P, dtype=np.float32).reshape(1, 1, 1, P)), const("iy", np.arange(P, dtype=np.float32).reshape(1, 1, P, 1))
    (x0, x1), (y0, y1) = extent(3, ix, "x"), extent(2, iy, "y")
    # In cell units against the (unpadded) cell: box centre offset and log size. The one full
    # cell holding its box's centre answers for the marker, with cls = obj = 1.
    def centre(a, b, i, n):
        o = op("Sub", [op("Mul", [op("Mul", [op("Add", [a, b], n + "s"), "half"], n + "c"), "invS"], n + "cs"), op("Sub", [i, "one"], n + "g")], n + "o")
        return o, op("Log", [op("Mul", [op("Sub", [b, a], n + "w"), "invS"], n + "ws")], n + "l"), \
            op("LessOrEqual", [op("Abs", [op("Sub", [o, "half"], n + "d")], n + "ad"), "half"], n + "in")
    (ox, lw, inx), (oy, lh, iny) = centre(x0, x1, ix, "x"), centre(y0, y1, iy, "y")
    own = op("Cast", [op("And", [op("And", [inx, iny], "inxy"), op("Not", [op("Cast", [part], "pb", to=T.BOOL)], "fb")], "own")], "ownf", to=T.FLOAT)
    # Five landmarks at SFace's reference spots (eyes, nose, mouth corners) as fractions of the box.
    ref = np.array([[38.2946, 51.6963], [73.5318, 51.5014], [56.0252, 71.7366], [41.5493, 92.3655], [70.7299, 92.2041]]) / 112 - 0.5
    kx = op("Add", [ox, op("Mul", ["xws", const("fx", ref[:, 0].reshape(1, 5, 1, 1).astype(np.float32))], "kxo")], "kx")
    ky = op("Add", [oy, op("Mul", ["yws", const("fy", ref[:, 1].reshape(1, 5, 1, 1).astype(np.float32))], "kyo")], "ky")
    # Drop the padding, then lay out row-major per cell as 1xNxC.
    all_ = op("Slice", [op("Concat", [own, own, ox, oy, lw, lh, kx, ky], "all", axis=1), const("s0", [1, 1]), const("s1", [G + 1, G + 1]), const("sax", [2, 3])], "cut")
    nodes.append(h.make_node("Split", [all_, const("sp", [1, 1, 4, 5, 5])], ["c1", "o1", "b4", "kxs", "kys"], axis=1))
    flat = lambda x, c, n: op("Transpose", [op("Reshape", [x, const(n + "sh", [1, c, G * G])], n + "r")], n, perm=[0, 2, 1])
    flat("c1", 1, "cls_8"); flat("o1", 1, "obj_8"); flat("b4", 4, "bbox_8")
    sh = const("sh5", [1, 5, 1, G * G])
    kk = op("Concat", [op("Reshape", ["kxs", sh], "kxr"), op("Reshape", ["kys", sh], "kyr")], "kk", axis=2)
    op("Transpose", [op("Reshape", [kk, const("sh10", [1, 10, G * G])], "kkr")], "kps_8", perm=[0, 2, 1])
    out = lambda n, d: h.make_tensor_value_info(n, T.FLOAT, [1, G * G, d])
    save("yunet_stand_in", h.make_tensor_value_info("input", T.FLOAT, [1, 3, 640, 640]),
         [out("cls_8", 1), out("obj_8", 1), out("bbox_8", 4), out("kps_8", 10)], path)

def recogniser(path):
    # Mean colour-opponent vector (red-green/blue axes) of the aligned crop -> its hue as a unit
    # vector -> 128 hue-tuned bumps, exp(8*(cos(hue - centre) - 1)): near hues match, far ones don't.
    ab = op("Conv", ["data", const("opp", np.array([[1, -.5, -.5], [0, .866, -.866]], np.float32).reshape(2, 3, 1, 1))], "ab")
    v = op("Reshape", [op("ReduceMean", [ab], "abm", axes=[2, 3]), const("sh2", [1, 2])], "v")
    n = op("Add", [op("Sqrt", [op("ReduceSum", [op("Mul", [v, v], "vv"), const("ax1", [1])], "n2")], "n1"), const("eps", 1e-6)], "n")
    t = np.arange(128) * 2 * np.pi / 128
    d = op("MatMul", [op("Div", [v, n], "u"), const("hues", np.stack([np.cos(t), np.sin(t)]).astype(np.float32))], "d")
    op("Exp", [op("Mul", [op("Sub", [d, const("one", 1.0)], "d1"), const("kappa", 8.0)], "dk")], "fc1")
    save("sface_stand_in", h.make_tensor_value_info("data", T.FLOAT, [1, 3, 112, 112]),
         [h.make_tensor_value_info("fc1", T.FLOAT, [1, 128])], path)

def matte(path):
    # Input is -1..1, so the 60..120 ramp of 0..255 becomes 0.47..0.94.
    nodes.append(h.make_node("Identity", [saturation("input", 0.47, 0.94)], ["output"]))
    save("modnet_stand_in", h.make_tensor_value_info("input", T.FLOAT, [1, 3, "height", "width"]),
         [h.make_tensor_value_info("output", T.FLOAT, [1, 1, "height", "width"])], path)

out = sys.argv[1] if len(sys.argv) > 1 else "."
os.makedirs(out, exist_ok=True)
detector(os.path.join(out, "face_detection_yunet_2023mar.onnx"))
recogniser(os.path.join(out, "face_recognition_sface_2021dec.onnx"))
matte(os.path.join(out, "modnet.onnx"))
print("stand-in models written to", out)
