// Stand-in for WinRT's Windows Hello (Windows.Security.Credentials, .UI) and Windows.Security.Cryptography:
// a machine where Hello is set up. Key credentials stay in one file in the folder that the host names
// (HostHook.Folder), each with its own random secret that signs by HMAC-SHA256; creating and signing
// show the Hello prompt through the host, as Windows does.
using System.Security.Cryptography;
using Elbelio.Stubs;
using Windows.Storage.Streams;

namespace Windows.Security.Credentials
{
    public enum KeyCredentialStatus { Success, UnknownError, NotFound, UserCanceled, UserPrefersPassword, CredentialAlreadyExists, SecurityDeviceLocked }

    public enum KeyCredentialCreationOption { ReplaceExisting, FailIfExists }

    public class KeyCredential
    {
        private readonly string name;

        internal KeyCredential(string name) => this.name = name;

        public Task<KeyCredentialOperationResult> RequestSignAsync(IBuffer data)
        {
            if (!KeyCredentialManager.Verified(name))
                return Task.FromResult(new KeyCredentialOperationResult(KeyCredentialStatus.UserCanceled, null));
            if (!KeyCredentialManager.Read().TryGetValue(name, out var secret))
                return Task.FromResult(new KeyCredentialOperationResult(KeyCredentialStatus.NotFound, null));
            // This stub signs with HMAC, which no public key can check; Windows key credentials
            // sign with an RSA key pair.
            return Task.FromResult(new KeyCredentialOperationResult(KeyCredentialStatus.Success,
                new ByteBuffer(HMACSHA256.HashData(Convert.FromBase64String(secret), ((ByteBuffer)data).Bytes))));
        }
    }

    public class KeyCredentialRetrievalResult
    {
        internal KeyCredentialRetrievalResult(KeyCredentialStatus status, KeyCredential? credential) => (Status, Credential) = (status, credential!);

        public KeyCredentialStatus Status { get; }
        public KeyCredential Credential { get; }
    }

    public class KeyCredentialOperationResult
    {
        internal KeyCredentialOperationResult(KeyCredentialStatus status, IBuffer? result) => (Status, Result) = (status, result!);

        public KeyCredentialStatus Status { get; }
        public IBuffer Result { get; }
    }

    public static class KeyCredentialManager
    {
        /// <summary>One line per credential: its name, a tab, its secret in Base64.</summary>
        static string FilePath => Path.Combine(HostHook.Folder, "hello-keys.txt");

        internal static Dictionary<string, string> Read() => File.Exists(FilePath)
            ? File.ReadLines(FilePath).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1])
            : [];

        static void Write(Dictionary<string, string> keys) =>
            File.WriteAllLines(FilePath, keys.Select(k => k.Key + "\t" + k.Value));

        /// <summary>The Hello prompt: only its accepting button verifies the user.</summary>
        internal static bool Verified(string name) => HostHook.Ask("hello", $"Windows Hello ({name}) [OK | Отмена]") == "OK";

        /// <summary>
        /// Always true here; on Windows it depends on the machine's Hello setup.
        /// </summary>
        public static Task<bool> IsSupportedAsync() => Task.FromResult(true);

        public static Task<KeyCredentialRetrievalResult> RequestCreateAsync(string name, KeyCredentialCreationOption option)
        {
            var keys = Read();
            if (option == KeyCredentialCreationOption.FailIfExists && keys.ContainsKey(name))
                return Task.FromResult(new KeyCredentialRetrievalResult(KeyCredentialStatus.CredentialAlreadyExists, null));
            if (!Verified(name))
                return Task.FromResult(new KeyCredentialRetrievalResult(KeyCredentialStatus.UserCanceled, null));
            keys[name] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            Write(keys);
            return Task.FromResult(new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, new KeyCredential(name)));
        }

        public static Task<KeyCredentialRetrievalResult> OpenAsync(string name) =>
            Task.FromResult(Read().ContainsKey(name)
                ? new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, new KeyCredential(name))
                : new KeyCredentialRetrievalResult(KeyCredentialStatus.NotFound, null));

        public static Task DeleteAsync(string name)
        {
            var keys = Read();
            if (keys.Remove(name)) Write(keys);
            return Task.CompletedTask;
        }
    }
}

namespace Windows.Security.Credentials.UI
{
    public enum UserConsentVerifierAvailability { Available, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy }

    public static class UserConsentVerifier
    {
        /// <summary>
        /// Always Available here; Windows reports the real device and policy state.
        /// </summary>
        public static Task<UserConsentVerifierAvailability> CheckAvailabilityAsync() => Task.FromResult(UserConsentVerifierAvailability.Available);
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value) => new ByteBuffer((byte[])value.Clone());

        public static void CopyToByteArray(IBuffer buffer, out byte[] value) => value = (byte[])((ByteBuffer)buffer).Bytes.Clone();
    }
}
