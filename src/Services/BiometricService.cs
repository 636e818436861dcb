/*
 * Keeps a vault secret behind Windows Hello so the vault can be unlocked without the master
 * password. EncryptAsync creates or replaces the Hello key credential and signs a random
 * challenge. SignAsync turns the signature into a 32-byte key with HKDF, and that key encrypts the
 * secret into a blob that the vault stores in BioBlob. DecryptAsync reads the challenge back out
 * of the blob, signs it again with the same credential and decrypts the rest. IsEnabled and
 * DecryptAsync both treat a blob in an unknown format, or one whose key no longer matches, as
 * invalidated rather than as an error.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;
using Windows.Security.Cryptography;

namespace Elbelio.Services;

public class BiometricService
{
    private static readonly byte[] Magic = "TNH1"u8.ToArray();
    private static readonly byte[] KdfInfo = "Elbelio.WindowsHello"u8.ToArray();
    private const string CredentialName = "Elbelio";
    private const int ChallengeSize = 32;

    /// <summary>
    /// One-shot message set by IsEnabled and cleared by TakeNotice.
    /// </summary>
    private string? notice;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string className, string windowName);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    private static UserConsentVerifierAvailability Check()
    {
        try
        {
            // Runs the WinRT call on the thread pool, so the blocking wait does not need the
            // caller's synchronization context to finish.
            return Task.Run(() => UserConsentVerifier.CheckAvailabilityAsync().AsTask()).GetAwaiter().GetResult();
        }
        catch
        {
            // Any failure of the check counts as no device, so IsAvailable and HasEnrolledHardware
            // become false instead of throwing.
            return UserConsentVerifierAvailability.DeviceNotPresent;
        }
    }

    public bool IsAvailable =>
        Check() == UserConsentVerifierAvailability.Available;

    public bool HasEnrolledHardware
    {
        get
        {
            var r = Check();
            // NotConfiguredForUser still counts here: the hardware exists even if the user has not
            // set up Hello.
            return r == UserConsentVerifierAvailability.Available
                || r == UserConsentVerifierAvailability.NotConfiguredForUser;
        }
    }

    /// <summary>
    /// Однократное сообщение для интерфейса, если сохранённые данные Windows Hello
    /// устарели и были сброшены. Повторные вызовы вернут null.
    /// </summary>
    public string? TakeNotice()
    {
        var n = notice;
        notice = null;
        return n;
    }

    /// <summary>Windows Hello подключен и доступен для входа (формат актуален).</summary>
    public bool IsEnabled(VaultService vault)
    {
        var blob = vault.BioBlob;
        if (blob is null) return false;

        if (IsCurrentFormat(blob)) return true;

        // This getter-like check has side effects: a blob in an old format is dropped from the
        // vault and the notice is queued.
        vault.BioBlob = null;
        notice =
            "Вход через Windows Hello стал надежнее и требует повторного включения. "
          + "Войдите по мастер-паролю и включите его снова в настройках.";
        return false;
    }

    public async Task<bool> EnableAsync(VaultService vault)
    {
        // The key copy is wiped in finally on every path, including alerts and exceptions.
        var dek = vault.GetKeyCopy();
        try
        {
            var r = await EncryptAsync(dek);
            if (r.Status == BioStatus.Ok)
            {
                vault.BioBlob = r.Data;
                return true;
            }
            // Cancelled results return false silently; only Error shows an alert.
            if (r.Status == BioStatus.Error)
                await Ui.Alert("Windows Hello", "Не удалось включить вход через Windows Hello: " + r.Message);
            return false;
        }
        finally
        {
            Crypto.Wipe(dek);
        }
    }

    public void Disable(VaultService vault)
    {
        vault.BioBlob = null;
        // DeleteKey does not wait, so the credential may still exist for a moment after this
        // returns.
        DeleteKey();
    }

    /// <summary>
    /// Формат блока: Magic, challenge, затем шифротекст. Блок без Magic
    /// считается устаревшим.
    /// </summary>
    public async Task<BioResult> EncryptAsync(byte[] secret)
    {
        try
        {
            if (!(await KeyCredentialManager.IsSupportedAsync()))
                return new BioResult(BioStatus.Error, null, "Windows Hello не настроен");

            // ReplaceExisting makes any earlier Hello key unusable. A blob made with the old key
            // then fails in Decrypt with CryptographicException and is reported as Invalidated.
            var request = await WithPromptInFront(() =>
                KeyCredentialManager.RequestCreateAsync(CredentialName,
                    KeyCredentialCreationOption.ReplaceExisting).AsTask());
            if (request.Status != KeyCredentialStatus.Success)
                return Fail(request.Status);

            // A fresh challenge is stored in clear text in the blob. It is needed to reproduce the
            // same signature, and so the same key, later.
            var challenge = RandomNumberGenerator.GetBytes(ChallengeSize);
            var (status, key) = await SignAsync(request.Credential, challenge);
            if (status != KeyCredentialStatus.Success)
                return Fail(status);
            try
            {
                var ct = Crypto.Encrypt(key, secret, "hello");
                // Layout by offset: Magic at 0, challenge at Magic.Length (4), ciphertext from 4 +
                // 32 = 36.
                var blob = new byte[Magic.Length + challenge.Length + ct.Length];
                Magic.CopyTo(blob, 0);
                challenge.CopyTo(blob, Magic.Length);
                ct.CopyTo(blob, Magic.Length + challenge.Length);
                return new BioResult(BioStatus.Ok, blob);
            }
            finally
            {
                Crypto.Wipe(key);
            }
        }
        catch (Exception ex)
        {
            return new BioResult(BioStatus.Error, null, ex.Message);
        }
    }

    public async Task<BioResult> DecryptAsync(byte[] blob)
    {
        // The length check runs before any slicing, so the range expressions below cannot go out
        // of bounds.
        if (!IsCurrentFormat(blob))
            return new BioResult(BioStatus.Invalidated);

        try
        {
            var open = await KeyCredentialManager.OpenAsync(CredentialName).AsTask();
            // A missing credential, for example after Disable or a reset, means the stored blob
            // can never be opened again.
            if (open.Status == KeyCredentialStatus.NotFound)
                return new BioResult(BioStatus.Invalidated);
            if (open.Status != KeyCredentialStatus.Success)
                return Fail(open.Status);

            // Bytes 4 to 35 of the blob; everything from byte 36 on is passed to Crypto.Decrypt
            // along with the same "hello" string used in EncryptAsync.
            var challenge = blob[Magic.Length..(Magic.Length + ChallengeSize)];
            var (status, key) = await SignAsync(open.Credential, challenge);
            if (status != KeyCredentialStatus.Success)
                return Fail(status);
            try
            {
                return new BioResult(BioStatus.Ok,
                    Crypto.Decrypt(key, blob[(Magic.Length + ChallengeSize)..], "hello"));
            }
            catch (CryptographicException)
            {
                return new BioResult(BioStatus.Invalidated);
            }
            finally
            {
                Crypto.Wipe(key);
            }
        }
        catch (Exception ex)
        {
            return new BioResult(BioStatus.Error, null, ex.Message);
        }
    }

    public void DeleteKey()
    {
        try
        {
            // The continuation only reads the exception, so a failed delete does not surface as an
            // unobserved task exception.
            KeyCredentialManager.DeleteAsync(CredentialName).AsTask()
                .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The blob must be longer than Magic, the 32-byte challenge, Crypto.NonceSize and
    /// Crypto.TagSize combined, so a ciphertext with an empty payload is rejected as well.
    /// </summary>
    private static bool IsCurrentFormat(byte[] blob) =>
        blob.Length > Magic.Length + ChallengeSize + Crypto.NonceSize + Crypto.TagSize
        && blob.AsSpan(0, Magic.Length).SequenceEqual(Magic);

    /// <summary>
    /// Challenge подписывается ключом Hello, а из подписи через HKDF
    /// выводится 32-байтный ключ шифрования.
    /// </summary>
    private static async Task<(KeyCredentialStatus, byte[])> SignAsync(KeyCredential credential, byte[] challenge)
    {
        var op = await WithPromptInFront(() =>
            credential.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(challenge)).AsTask());
        if (op.Status != KeyCredentialStatus.Success)
            return (op.Status, null)!;

        CryptographicBuffer.CopyToByteArray(op.Result, out var signature);
        try
        {
            // The challenge is the HKDF salt and KdfInfo the info. The output length reuses
            // ChallengeSize, which gives 32 bytes.
            return (KeyCredentialStatus.Success,
                HKDF.DeriveKey(HashAlgorithmName.SHA256, signature, ChallengeSize, challenge, KdfInfo))!;
        }
        finally
        {
            Crypto.Wipe(signature);
        }
    }

    /// <summary>
    /// UserPrefersPassword is treated like a cancel, so no error alert is shown for it.
    /// </summary>
    private static BioResult Fail(KeyCredentialStatus status) => status switch
    {
        KeyCredentialStatus.UserCanceled or KeyCredentialStatus.UserPrefersPassword
            => new BioResult(BioStatus.Cancelled),
        KeyCredentialStatus.SecurityDeviceLocked
            => new BioResult(BioStatus.Error, null, "Слишком много попыток, Windows Hello временно заблокирован"),
        _ => new BioResult(BioStatus.Error, null, "Windows Hello недоступен (" + status + ")"),
    };

    /// <summary>
    /// Диалог Windows Hello может оказаться под главным окном, поэтому
    /// в течение пяти секунд ищем его окно по классу «Credential Dialog Xaml Host»
    /// и выводим на передний план.
    /// </summary>
    private static async Task<T> WithPromptInFront<T>(Func<Task<T>> operation)
    {
        using var cts = new CancellationTokenSource();
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            // Polls up to 50 times, 100 ms apart, and stops early once the dialog is found or the
            // operation ends.
            for (var i = 0; i < 50 && !token.IsCancellationRequested; i++)
            {
                var hwnd = FindWindow("Credential Dialog Xaml Host", null);
                if (hwnd != 0)
                {
                    SetForegroundWindow(hwnd);
                    return;
                }
                await Task.Delay(100);
            }
        });

        try
        {
            return await operation();
        }
        finally
        {
            // Cancelling stops the polling loop at its next check once the Hello operation
            // finishes or fails.
            cts.Cancel();
        }
    }
}
