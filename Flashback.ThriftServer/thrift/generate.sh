#!/bin/sh
# Regenerates ../generated from AppService.thrift with Debian's thrift-compiler (apt-get install thrift-compiler).
# The two enums are left out: src/PluginCommandType.cs and src/MeasurementUnit.cs declare them with the same values.
set -e
cd "$(dirname "$0")"
rm -rf ../generated /tmp/flashback-thrift-gen
mkdir -p ../generated /tmp/flashback-thrift-gen
thrift --gen netstd -out /tmp/flashback-thrift-gen AppService.thrift
rm /tmp/flashback-thrift-gen/Flashback/ThriftServer/PluginCommandType.cs /tmp/flashback-thrift-gen/Flashback/ThriftServer/MeasurementUnit.cs
mv /tmp/flashback-thrift-gen/Flashback/ThriftServer/*.cs ../generated/
rm -rf /tmp/flashback-thrift-gen
