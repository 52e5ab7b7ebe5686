#!/usr/bin/env bash
# Builds the server and its stand-ins, then starts the server on http://127.0.0.1:5045 against the stand-ins.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
src="$(dirname "$here")/src"
dotnet build "$src/LansaZa.Api.csproj" -nologo -v quiet
dotnet build "$here/LansaZa.StandIns/LansaZa.StandIns.csproj" -nologo -v quiet
state="$(mktemp -d /tmp/lansaza-standins.XXXXXX)"
export DOTNET_STARTUP_HOOKS="$here/LansaZa.StandIns/bin/Debug/net10.0/LansaZa.StandIns.dll"
export ASPNETCORE_HOSTINGSTARTUPASSEMBLIES=LansaZa.StandIns
# Program.cs passes ASPNETCORE_URLS (or 0.0.0.0:5045) to UseUrls, which overrides --urls.
export ASPNETCORE_URLS=http://127.0.0.1:5045
export LANSAZA_PLAN_ROOT="$state/plans" LANSAZA_ART_CACHE="$state/art-cache"
export LANSAZA_SMITHSONIAN_API_KEY=local-standin-smithsonian-key
export LANSAZA_SPOTIFY_CLIENT_ID=0123456789abcdef0123456789abcdef
export LANSAZA_SPOTIFY_REDIRECT_URI=http://127.0.0.1:5045/api/music/spotify/callback
export LANSAZA_STRIPE_SECRET_KEY=sk_test_localstandin LANSAZA_STRIPE_SCREEN_PRICE=price_localstandin
export LANSAZA_STRIPE_WEBHOOK_SECRET=whsec_localstandin LANSAZA_PLAN_RETURN_URL=https://remote.lansaza.example/
export LANSAZA_ART_ADMIN_TOKEN=local-standin-art-admin-token-0123456789
cd "$src"
exec dotnet bin/Debug/net10.0/LansaZa.Api.dll --urls http://127.0.0.1:5045
