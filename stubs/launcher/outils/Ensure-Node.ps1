# Stand-in for the script that downloads Node.js: copies this machine's node to _runtime/node.exe.
$runtime = Join-Path (Split-Path $PSScriptRoot -Parent) '_runtime'
New-Item -ItemType Directory -Force -Path $runtime | Out-Null
Copy-Item -Force (Get-Command node -CommandType Application | Select-Object -First 1).Source (Join-Path $runtime 'node.exe')
