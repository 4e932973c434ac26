#!/usr/bin/env python3
# Writes stand-in-vocals.onnx, a stand-in for the 316 MB separation model, which can't be had
# here. Input "mix" [1, 2, T] float; output "stems" [1, 4, 2, T]: one Mul by a [1, 4, 1, 1]
# constant, so the four stems are 0.1, 0.2, 0.3 and 0.4 of the input (the vocal stem, index 3,
# is 0.4). The protobuf is written by hand, so nothing beyond Python is needed.
import struct, os

def varint(n):
    out = b""
    while True:
        b = n & 0x7F
        n >>= 7
        out += bytes([b | (0x80 if n else 0)])
        if not n:
            return out

def field(num, payload):          # length-delimited field
    return varint(num << 3 | 2) + varint(len(payload)) + payload

def num(num, value):              # varint field
    return varint(num << 3) + varint(value)

def s(text):
    return text.encode()

def dim(value=None, param=None):  # TensorShapeProto.Dimension
    return num(1, value) if param is None else field(2, s(param))

def value_info(name, dims):       # ValueInfoProto with a float tensor type
    shape = b"".join(field(1, d) for d in dims)
    return field(1, s(name)) + field(2, field(1, num(1, 1) + field(2, shape)))

tensor = b"".join(num(1, d) for d in (1, 4, 1, 1)) + num(2, 1) + field(8, s("shares")) \
    + field(9, struct.pack("<4f", 0.1, 0.2, 0.3, 0.4))
node = field(1, s("mix")) + field(1, s("shares")) + field(2, s("stems")) + field(4, s("Mul"))
graph = field(1, node) + field(2, s("stand-in")) + field(5, tensor) \
    + field(11, value_info("mix", [dim(1), dim(2), dim(param="T")])) \
    + field(12, value_info("stems", [dim(1), dim(4), dim(2), dim(param="T")]))
model = num(1, 8) + field(2, s("britetix stand-in")) + field(7, graph) + field(8, num(2, 13))

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "stand-in-vocals.onnx"), "wb") as f:
    f.write(model)
