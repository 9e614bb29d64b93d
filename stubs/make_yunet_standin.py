#!/usr/bin/python3
"""Writes stubs/yunet-standin.onnx, a stand-in for the YuNet face detector's weights.

The real YuNet weights can't be had here, so this model keeps YuNet's exact interface and replaces
the network with a plain colour rule:
  input  "input"  float32 [1,3,H,W], planes B,G,R, values 0-255, H and W dynamic (multiples of 32);
  outputs cls_s, obj_s [1,N,1], bbox_s [1,N,4], kps_s [1,N,10] for s in 8, 16, 32, N = (H/s)(W/s).
Rule: a pixel is a "face" pixel when R > 200, G < 60 and B > 200 (magenta). For stride 32 each
cell's score is the fraction of face pixels in it (cls_32 = obj_32 = fraction); strides 8 and 16
score nothing. Every box is the cell itself (bbox = 0.5, 0.5, 0, 0) and the landmarks sit at fixed
places in the cell, so a 32x32 magenta square on the 32-pixel grid yields one detection.
Run with Debian's python3-onnx: /usr/bin/python3 stubs/make_yunet_standin.py
"""
import os
import onnx
from onnx import TensorProto, helper

nodes, inits = [], []


def const(name, values, dims):
    inits.append(helper.make_tensor(name, TensorProto.FLOAT, dims, values))
    return name


def node(op, inputs, output, **attrs):
    nodes.append(helper.make_node(op, inputs, [output], **attrs))
    return output


node("Split", ["input"], "b", axis=1)
nodes[-1].output[:] = ["b", "g", "r"]
hi, lo = const("hi", [200.0], []), const("lo", [60.0], [])
face = node("And", [node("Greater", ["r", hi], "r_hi"), node("Less", ["g", lo], "g_lo")], "rg")
face = node("And", [face, node("Greater", ["b", hi], "b_hi")], "rgb")
mask = node("Cast", [face], "mask", to=TensorProto.FLOAT)
zero = const("zero", [0.0], [])

outputs = []
for s in (8, 16, 32):
    pooled = node("AveragePool", [mask], f"pool_{s}", kernel_shape=[s, s], strides=[s, s])
    score = pooled if s == 32 else node("Mul", [pooled, zero], f"score_{s}")
    blank = node("Mul", [pooled, zero], f"blank_{s}")

    def flat(x, k, name):
        t = node("Transpose", [x], f"{name}_t", perm=[0, 2, 3, 1])
        return node("Reshape", [t, shape(k, name)], name)

    def shape(k, name):
        inits.append(helper.make_tensor(f"{name}_shape", TensorProto.INT64, [3], [1, -1, k]))
        return f"{name}_shape"

    def constants(values, name):
        parts = [node("Add", [blank, const(f"{name}_c{i}", [v], [])], f"{name}_p{i}") for i, v in enumerate(values)]
        return node("Concat", parts, f"{name}_cat", axis=1)

    outputs += [
        flat(score, 1, f"cls_{s}"),
        flat(score, 1, f"obj_{s}"),
        flat(constants([0.5, 0.5, 0.0, 0.0], f"bbox{s}"), 4, f"bbox_{s}"),
        flat(constants([0.3, 0.35, 0.7, 0.35, 0.5, 0.55, 0.35, 0.75, 0.65, 0.75], f"kps{s}"), 10, f"kps_{s}"),
    ]

graph = helper.make_graph(
    nodes, "yunet_standin",
    [helper.make_tensor_value_info("input", TensorProto.FLOAT, [1, 3, "H", "W"])],
    [helper.make_tensor_value_info(o, TensorProto.FLOAT, [1, "N", None]) for o in outputs],
    inits)
model = helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], producer_name="liteshot-stubs")
model.ir_version = 7
onnx.checker.check_model(model)
onnx.save(model, os.path.join(os.path.dirname(os.path.abspath(__file__)), "yunet-standin.onnx"))
