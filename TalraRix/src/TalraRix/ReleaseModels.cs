/*
 * Defines the data that moves through an update. An envelope pairs a payload string with a
 * signature under a schema number. A manifest describes one release, its archive, and each file's
 * size and SHA-256 hash. Further types carry a verified release, the active release, progress and
 * failures.
 */
using System;

namespace TalraRix {
    public sealed class ReleaseEnvelope {
        public int schema;
        public string payload;
        public string signature;
    }

    public sealed class ReleaseArchive {
        public string url;
        public long size;
        public string sha256;
    }

    public sealed class ReleaseFile {
        public string path;
        public long size;
        public string sha256;
    }

    public sealed class ReleaseManifest {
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

    public sealed class VerifiedRelease {
        public ReleaseManifest Manifest;
        public byte[] Envelope;
        public string Digest;
    }

    public sealed class ActiveRelease {
        public string folder;
        public string manifest;
    }

    public sealed class UpdateProgress {
        public string Message;
        public int Percent;
        public UpdateProgress(string message, int percent) {
            Message = message;
            // Clamps the percent into 0 to 100, so 130 becomes Math.Min(100, 130) = 100 and -5
            // becomes Math.Max(0, -5) = 0.
            Percent = Math.Max(0, Math.Min(100, percent));
        }
    }

    /// <summary>
    /// Takes only a message, so no inner exception is attached.
    /// </summary>
    public sealed class UpdateFailure : Exception {
        public UpdateFailure(string message) : base(message) {}
    }
}
