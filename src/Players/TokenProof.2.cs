using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SharePermissions.Players
{
	/// <summary>
	/// Proof that a sender HOLDS a moderator token without ever revealing it: an
	/// HMAC-SHA256 of a connection transcript, keyed by the token. The token
	/// itself stays client-side — only public room identifiers, per-connection
	/// actor numbers, and a nonce enter the transcript, so a captured proof
	/// replays only for the same nonce, room and actor numbers.
	/// </summary>
	internal static class TokenProof
	{
		/// <summary>
		/// Domain separation between proof transcripts and any other use of the
		/// token.
		/// </summary>
		private const string Purpose = "SharePermissions token proof v1";

		/// <summary>
		/// Exact length of a lowercase-hex HMAC-SHA256 proof.
		/// </summary>
		internal const int ProofLength = 64;

		/// <summary>
		/// HMAC-SHA256(UTF-8(token), UTF-8 transcript), lowercase hex, using a
		/// new HMACSHA256 instance per call.
		/// </summary>
		internal static string Compute(string token, string nonce, string region, string roomName, int proverActor, int verifierActor)
		{
			// The token's UTF-8 bytes serve as the HMAC key, so the token itself never enters the
			// message.
			byte[] key = Encoding.UTF8.GetBytes(token);
			byte[] message = Encoding.UTF8.GetBytes(Transcript(nonce, region, roomName, proverActor, verifierActor));
			using (HMACSHA256 hmac = new HMACSHA256(key))
			{
				byte[] digest = hmac.ComputeHash(message);
				StringBuilder sb = new StringBuilder(digest.Length * 2);
				foreach (byte b in digest)
				{
					// Lowercase output matches IsWellFormed, which rejects uppercase hex.
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}

		/// <summary>
		/// The issued token that a proof verifies under, or null. Every candidate
		/// is compared in full — no early exit — so the elapsed check does not
		/// depend on which token matched.
		/// </summary>
		internal static string FindHolder(IEnumerable<string> issuedTokens, string proof, string nonce, string region, string roomName, int proverActor, int verifierActor)
		{
			// Malformed input is rejected before any HMAC is computed; the nonce must look like a
			// token.
			if (!IsWellFormed(proof) || !TokenGenerator.IsHexToken(nonce))
			{
				return null;
			}
			string holder = null;
			foreach (string token in issuedTokens)
			{
				if (!TokenGenerator.IsHexToken(token))
				{
					continue;
				}
				string candidate = Compute(token, nonce, region, roomName, proverActor, verifierActor);
				// The FixedTimeEquals check runs before the null test, so every candidate costs
				// the same work even after a match; the first match wins.
				if (FixedTimeEquals(candidate, proof) && holder == null)
				{
					holder = token;
				}
			}
			return holder;
		}

		/// <summary>
		/// Exactly 64 lowercase hex characters.
		/// </summary>
		internal static bool IsWellFormed(string proof)
		{
			if (proof == null || proof.Length != ProofLength)
			{
				return false;
			}
			foreach (char c in proof)
			{
				if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// The part of a region before the first '/', trimmed and lowercased, so
		/// both sides prove the same region string.
		/// </summary>
		internal static string NormalizeRegion(string region)
		{
			if (string.IsNullOrEmpty(region))
			{
				return "";
			}
			int slash = region.IndexOf('/');
			// Only the text before the first slash is kept, e.g. "EU/xyz " becomes "eu", so
			// suffixed region forms prove equal.
			string cloud = slash >= 0 ? region.Substring(0, slash) : region;
			return cloud.Trim().ToLowerInvariant();
		}

		/// <summary>
		/// Canonical transcript: domain, nonce, region, room, actors — each as an
		/// invariant decimal character length, a ':', the value, and a trailing
		/// newline. The room name is used as received with no trimming. Length
		/// prefixing (not just joining) rules out boundary shifting.
		/// </summary>
		internal static string Transcript(string nonce, string region, string roomName, int proverActor, int verifierActor)
		{
			StringBuilder sb = new StringBuilder(160);
			Field(sb, Purpose);
			Field(sb, nonce);
			Field(sb, NormalizeRegion(region));
			// A null room name is written as empty, so Field never dereferences null; the nonce
			// must already be non-null.
			Field(sb, roomName ?? "");
			Field(sb, proverActor.ToString(CultureInfo.InvariantCulture));
			Field(sb, verifierActor.ToString(CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		private static void Field(StringBuilder sb, string value)
		{
			// Example: "abc" is written as "3:abc\n"; without the length, ("a:b","c") and
			// ("a","b:c") could collide.
			sb.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value).Append('\n');
		}

		/// <summary>
		/// Fixed-time string equality over length-matched input: every character
		/// is always XORed, so timing does not reveal the first mismatch.
		/// </summary>
		internal static bool FixedTimeEquals(string a, string b)
		{
			// Unequal lengths exit early; proof lengths are fixed, so this reveals nothing about
			// content.
			if (a.Length != b.Length)
			{
				return false;
			}
			int diff = 0;
			for (int i = 0; i < a.Length; i++)
			{
				// OR-accumulating the XOR avoids a data-dependent branch inside the loop.
				diff |= a[i] ^ b[i];
			}
			return diff == 0;
		}
	}
}
