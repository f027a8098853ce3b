using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;

namespace SyleMex.AiHands
{
	public sealed class AiHandsManifest
	{
		public int Version { get; set; } = 1;
		public List<ManifestProfile> Profiles { get; set; } = new List<ManifestProfile>();
		public List<ManifestAdminSetup> AdminSetups { get; set; } = new List<ManifestAdminSetup>();
		public List<ManifestGit> Gits { get; set; } = new List<ManifestGit>();

		/// <summary>
		/// Returns the first profile whose Name matches ignoring case, or null when none matches.
		/// </summary>
		public ManifestProfile Profile(string name)
		{
			return Profiles.FirstOrDefault(p => string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase));
		}
	}

	public sealed class ManifestProfile
	{
		public string? Name { get; set; }

		public string? Sid { get; set; }

		public string? Admin { get; set; }

		public string? State { get; set; }

		public DateTime? GrantedUtc { get; set; }

		public double? GrantSeconds { get; set; }

		public List<string> Ungranted { get; set; } = new List<string>();

		public List<string> ToolFolders { get; set; } = new List<string>();

		public List<string> Owners { get; set; } = new List<string>();

		public List<ManifestClaim> Claims { get; set; } = new List<ManifestClaim>();

		public ManifestClaim? RemovingBy { get; set; }

		public string? RemovalProblem { get; set; }

		/// <summary>
		/// The lists are new, so adding or removing entries on the copy leaves this profile's lists
		/// unchanged. The ManifestClaim objects in Claims and in RemovingBy are the same instances,
		/// so a property change on one of them shows in both profiles.
		/// </summary>
		public ManifestProfile Copy()
		{
			return new ManifestProfile
			{
				Name = Name,
				Sid = Sid,
				Admin = Admin,
				State = State,
				GrantedUtc = GrantedUtc,
				GrantSeconds = GrantSeconds,
				Ungranted = Ungranted.ToList(),
				ToolFolders = ToolFolders.ToList(),
				Owners = Owners.ToList(),
				Claims = Claims.ToList(),
				RemovingBy = RemovingBy,
				RemovalProblem = RemovalProblem,
			};
		}
	}

	/// <summary>
	/// A claim identifies a process by Pid plus start time, so a later process that reuses the same
	/// Pid is not taken for the claimant.
	/// </summary>
	public sealed class ManifestClaim
	{
		public int Pid { get; set; }

		public DateTime StartedUtc { get; set; }

		public string? Owner { get; set; }

		/// <summary>
		/// Process is still the one known about
		/// </summary>
		[SupportedOSPlatform("windows")]
		public bool IsAlive()
		{
			// Any failure to find or read the process, such as the process having exited, counts
			// as not alive.
			try
			{
				using var p = Process.GetProcessById(Pid);
				var actual = p.StartTime.ToUniversalTime();
				// A two-second tolerance absorbs small differences from the stored time. For
				// example, stored 10:00:00.0 against actual 10:00:01.5 still matches, but
				// 10:00:02.5 does not.
				return Math.Abs((actual - StartedUtc).TotalSeconds) < 2;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public bool Is(ManifestClaim other)
		{
			// A null other never matches. Otherwise the Pid must be equal and the start times less
			// than one second apart, which is tighter than the two seconds IsAlive allows.
			return other == null
				? false
				: Pid == other.Pid && Math.Abs((StartedUtc - other.StartedUtc).TotalSeconds) < 1;
		}

		public static ManifestClaim OfThisProcess(string? owner)
		{
			// Records the current Pid and UTC start time, so IsAlive on the result stays true
			// while this process runs.
			using var p = Process.GetCurrentProcess();
			return new ManifestClaim
			{
				Pid = p.Id,
				StartedUtc = p.StartTime.ToUniversalTime(),
				Owner = owner,
			};
		}
	}

	public sealed class ManifestAdminSetup
	{
		public string? Name { get; set; }

		public string? Sid { get; set; }

		public string? Admin { get; set; }

		public List<string> AncestorsWithAce { get; set; } = new List<string>();

		public bool LoopbackReachable { get; set; }

		public DateTime CheckedUtc { get; set; }
	}

	public sealed class ManifestGit
	{
		public string? Folder { get; set; }

		public string? Version { get; set; }

		public string? Tag { get; set; }

		public string? Asset { get; set; }

		public string? Sha256 { get; set; }

		public DateTime InstalledUtc { get; set; }

		public double Seconds { get; set; }
	}
}
