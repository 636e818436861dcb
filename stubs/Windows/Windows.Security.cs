// Stand-in for WinRT's Windows Hello (Windows.Security.Credentials, .UI) and Windows.Security.Cryptography:
// a machine where Hello is set up. Key credentials live as long as the process, each with its own random
// secret that signs by HMAC-SHA256.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Windows.Storage.Streams;

namespace Windows.Security.Credentials
{
    public enum KeyCredentialStatus { Success, UnknownError, NotFound, UserCanceled, UserPrefersPassword, CredentialAlreadyExists, SecurityDeviceLocked }

    public enum KeyCredentialCreationOption { ReplaceExisting, FailIfExists }

    public class KeyCredential
    {
        private readonly byte[] secret = RandomNumberGenerator.GetBytes(32);

        public Task<KeyCredentialOperationResult> RequestSignAsync(IBuffer data) =>
            Task.FromResult(new KeyCredentialOperationResult(KeyCredentialStatus.Success,
                new ByteBuffer(HMACSHA256.HashData(secret, ((ByteBuffer)data).Bytes))));
    }

    public class KeyCredentialRetrievalResult
    {
        internal KeyCredentialRetrievalResult(KeyCredentialStatus status, KeyCredential? credential) => (Status, Credential) = (status, credential!);

        public KeyCredentialStatus Status { get; }
        public KeyCredential Credential { get; }
    }

    public class KeyCredentialOperationResult
    {
        internal KeyCredentialOperationResult(KeyCredentialStatus status, IBuffer result) => (Status, Result) = (status, result);

        public KeyCredentialStatus Status { get; }
        public IBuffer Result { get; }
    }

    public static class KeyCredentialManager
    {
        private static readonly ConcurrentDictionary<string, KeyCredential> Credentials = new();

        public static Task<bool> IsSupportedAsync() => Task.FromResult(true);

        public static Task<KeyCredentialRetrievalResult> RequestCreateAsync(string name, KeyCredentialCreationOption option)
        {
            if (option == KeyCredentialCreationOption.FailIfExists && Credentials.ContainsKey(name))
                return Task.FromResult(new KeyCredentialRetrievalResult(KeyCredentialStatus.CredentialAlreadyExists, null));
            var credential = Credentials[name] = new KeyCredential();
            return Task.FromResult(new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, credential));
        }

        public static Task<KeyCredentialRetrievalResult> OpenAsync(string name) =>
            Task.FromResult(Credentials.TryGetValue(name, out var credential)
                ? new KeyCredentialRetrievalResult(KeyCredentialStatus.Success, credential)
                : new KeyCredentialRetrievalResult(KeyCredentialStatus.NotFound, null));

        public static Task DeleteAsync(string name)
        {
            Credentials.TryRemove(name, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Windows.Security.Credentials.UI
{
    public enum UserConsentVerifierAvailability { Available, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy }

    public static class UserConsentVerifier
    {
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
