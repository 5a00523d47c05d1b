@echo off
rem Stand-in: starts the launcher server with Node.
cd /d "%~dp0"
node server.js
