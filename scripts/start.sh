#!/usr/bin/env bash
# Starts what the program needs on this machine, then the program on http://127.0.0.1:5080:
# PostgreSQL, and the stand-ins in stubs/ (SMTP sink on 2525 writing to App_Data/mail, LLM
# stand-in on 11434, messaging-platform stand-in on 5090, identity provider / Linear / Shopify /
# Slack / Chatwoot / web-push stand-in on 5096), each bound to 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/postgres.sh
mkdir -p 003_SelriToWeb/App_Data
python3 stubs/smtp_sink.py 2525 003_SelriToWeb/App_Data/mail & 
python3 stubs/llm_stub.py 11434 &
python3 stubs/channels_stub.py 5090 003_SelriToWeb/App_Data/channels &
python3 stubs/integrations_stub.py 5096 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
stub=http://127.0.0.1:5090
dotnet run --project 003_SelriToWeb -- --urls http://127.0.0.1:5080 \
  --Chatbot:Enabled=true --Chatbot:Provider=ollama --Chatbot:ApiEndpoint=http://127.0.0.1:11434 \
  --Channels:Telegram:ApiBase=$stub --Channels:Twilio:ApiBase=$stub --Channels:Twilio:ContentApiBase=$stub \
  --Channels:Meta:GraphBase=$stub --Channels:Line:ApiBase=$stub --Channels:Line:DataApiBase=$stub \
  --Linear:ApiUrl=http://127.0.0.1:5096/linear/graphql --Shopify:ApiBaseUrl=http://127.0.0.1:5096/shopify \
  --Slack:ApiBase=http://127.0.0.1:5096/slack --Push:AllowPrivateEndpoints=true \
  --Webhooks:AllowPrivateTargets=true --Email:InboundSecret=selrito-inbound-secret &
program=$!
# Once the program has made its schema, the Smtp.* settings point at the sink where they are not set yet.
until PGPASSWORD=selrito psql -q -h 127.0.0.1 -U selrito -d selrito -c "INSERT INTO \"Setting\" (\"SettingName\", \"SettingData\")
  VALUES ('Smtp.Host', '127.0.0.1'), ('Smtp.Port', '2525'), ('Smtp.From', 'selrito@localhost') ON CONFLICT DO NOTHING" 2>/dev/null; do
  kill -0 $program 2>/dev/null || exit 1
  sleep 2
done
wait $program
