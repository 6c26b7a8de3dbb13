// Stand-in for the control-plane gateway, not the real one: see GatewayApp for what it serves.
ControlPlane.Gateway.GatewayApp.Build(args).Run();
