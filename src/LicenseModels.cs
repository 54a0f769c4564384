/*
 * JSON data contracts for the licence server's messages and for the licence state stored on disk,
 * with each property mapped to a short wire key. The server replies and the decoded token payload
 * are read through these types, and LicenseState is serialized, encrypted and written back by the
 * licence service. ActivationResult has no contract attributes and is only handed back to callers.
 */
using System;
using System.Runtime.Serialization;

namespace BrivoLio.Windows
{
[DataContract]
public sealed class LicenseCheckResult
{
	[DataMember(Name = "allowStart")]
	public bool AllowStart { get; set; }
	[DataMember(Name = "licensed")]
	public bool Licensed { get; set; }
	[DataMember(Name = "trialDaysLeft")]
	public int TrialDaysLeft { get; set; }
	[DataMember(Name = "message")]
	public string Message { get; set; }
}
[DataContract]
public sealed class ActivateRequest
{
	[DataMember(Name = "licenseKey")]
	public string LicenseKey { get; set; }
	[DataMember(Name = "machineId")]
	public string MachineId { get; set; }
	[DataMember(Name = "deviceName")]
	public string DeviceName { get; set; }
}
[DataContract]
public sealed class ActivateResponse
{
	[DataMember(Name = "ok")]
	public bool Ok { get; set; }
	[DataMember(Name = "token")]
	public string Token { get; set; }
	[DataMember(Name = "expiresAt")]
	public string ExpiresAt { get; set; }
	[DataMember(Name = "error")]
	public string Error { get; set; }
	[DataMember(Name = "message")]
	public string Message { get; set; }
}
[DataContract]
public sealed class TokenPayload
{
	[DataMember(Name = "v")]
	public int Version { get; set; }
	[DataMember(Name = "iss")]
	public string Issuer { get; set; }
	[DataMember(Name = "key")]
	public string LicenseKey { get; set; }
	[DataMember(Name = "mid")]
	public string MachineId { get; set; }
	[DataMember(Name = "product")]
	public string Product { get; set; }
	[DataMember(Name = "plan")]
	public string Plan { get; set; }
	/// <summary>
	/// Both times are Unix seconds; ExpiresAt is compared with the current clock using a
	/// five-minute margin.
	/// </summary>
	[DataMember(Name = "iat")]
	public long IssuedAt { get; set; }
	[DataMember(Name = "exp")]
	public long ExpiresAt { get; set; }
}
[DataContract]
public sealed class LicenseState
{
	/// <summary>
	/// Unix seconds; zero means no trial has been started yet.
	/// </summary>
	[DataMember(Name = "trialStart")]
	public long TrialStart { get; set; }
	[DataMember(Name = "licenseKey")]
	public string LicenseKey { get; set; }
	[DataMember(Name = "token")]
	public string Token { get; set; }
	[DataMember(Name = "machineId")]
	public string MachineId { get; set; }
	/// <summary>
	/// Unix seconds of the last successful activation, used to decide when a background refresh is
	/// due.
	/// </summary>
	[DataMember(Name = "lastOnline")]
	public long LastOnline { get; set; }
}
public sealed class ActivationResult
{
	public bool Ok { get; set; }
	public string Message { get; set; }
	public string Token { get; set; }
	public long ExpiresAt { get; set; }
}
}
