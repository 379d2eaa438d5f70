#!/usr/bin/env bash
# Builds and starts the program with start.sh, runs the tests against it, then stops it.
set -e
cd "$(dirname "$0")/.."
setsid bash start.sh > /tmp/accelerator-aws-adapter.log 2>&1 &
trap "kill -- -$!" EXIT
until curl -sf 'http://127.0.0.1:8080/AcceleratorAWSAdapterELB.asmx?wsdl' > /dev/null; do sleep 1; done
dotnet test tests
