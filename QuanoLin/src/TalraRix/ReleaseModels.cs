using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace TalraRix
{
    /// <summary>
    /// Signed manifest envelope.
    /// </summary>
    public sealed class ReleaseEnvelope
    {
        public int schema;
        public string payload;
        public string signature;
    }

    /// <summary>
    /// Application archive descriptor.
    /// </summary>
    public sealed class ReleaseArchive
    {
        public string url;
        public long size;
        public string sha256;
    }

    /// <summary>
    /// File listed in a release manifest.
    /// </summary>
    public sealed class ReleaseFile
    {
        public string path;
        public long size;
        public string sha256;
    }

    /// <summary>
    /// Staged application release.
    /// </summary>
    public sealed class ReleaseManifest
    {
        public int schema;
        public string product;
        public string buildId;
        public string channel;
        public string version;
        public long sequence;
        public string createdAt;
        public string expiresAt;
        public string minimumLauncherVersion;
        public string platform;
        public string entrypoint;
        public ReleaseArchive archive;
        public ReleaseFile[] files;
    }

    /// <summary>
    /// Verified staged release.
    /// </summary>
    public sealed class VerifiedRelease
    {
        public ReleaseManifest Manifest;
        public byte[] Envelope;
        public string Digest;
    }

    /// <summary>
    /// Active release state.
    /// </summary>
    public sealed class ActiveRelease
    {
        public string folder;
        public string manifest;
    }

    /// <summary>
    /// Progress report with a message and a percentage clamped to 0..100.
    /// </summary>
    public sealed class UpdateProgress
    {
        public string Message;
        public int Percent;

        public UpdateProgress(string message, int percent)
        {
            Message = message;
            Percent = Math.Max(0, Math.Min(100, percent));
        }
    }

    /// <summary>
    /// Error raised when an update fails.
    /// </summary>
    public sealed class UpdateFailure : Exception
    {
        public UpdateFailure(string message) : base(message)
        {
        }
    }
}
