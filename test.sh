#!/usr/bin/env bash
# Installs RabbitMQ when missing and starts it when it is not running, then builds and tests.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v rabbitmq-server >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server >/dev/null
fi
if ! rabbitmqctl -q status >/dev/null 2>&1; then
  rabbitmq-server -detached
  sleep 2
fi
rabbitmqctl -q await_startup
dotnet test LANBERO.slnx
