#!/bin/sh
# Writes the STAND-IN AI models (see make_models.py) to src/models, which src/MelveVo.csproj
# copies beside the exe as models/. Needs Debian's python3-onnx.
set -e
cd "$(dirname "$0")/../.."
/usr/bin/python3 stubs/models/make_models.py src/models
