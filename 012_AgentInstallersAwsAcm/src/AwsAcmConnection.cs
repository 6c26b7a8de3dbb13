namespace Agent.Installers.AwsAcm;

/// <summary>Vault "aws-acm-conn:&lt;site&gt;": región y claves IAM con las que se firman las llamadas a ACM.</summary>
public sealed record AwsAcmConnection(string Region, string AccessKeyId, string SecretAccessKey);
