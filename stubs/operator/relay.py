# Stand-in for the Operator component's relay (operator\relay.py with its Python runtime,
# cloudflared and DiagMostLink.exe), a server that commands the client's machine and is not rebuilt
# here. Its presence makes Operator.Installed true; Operator.Start refuses before it would run it:
# the operator licence check comes first, then BundleIntegrity, which this file does not match.
raise SystemExit("DiagMost operator relay stand-in: the real relay is not installed.")
