namespace Agent.Installers.Kubernetes;

/// <summary>Vault "kubernetes-conn:&lt;site&gt;": API server, Secret kubernetes.io/tls Namespace/SecretName y token Bearer.</summary>
public sealed record KubernetesConnection(string ApiServerUrl, string Namespace, string SecretName, string Token);
