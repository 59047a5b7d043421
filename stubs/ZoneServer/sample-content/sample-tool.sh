#!/bin/sh
echo "sample tool ran at $(date)" >> /tmp/galdezo-sample-tool.log
