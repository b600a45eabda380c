/*
 * Wraps chat content in an inner message and encrypts it with AES-GCM under a per-conversation
 * base64 key, producing a poll message that carries a base64 nonce and a base64 blob of ciphertext
 * followed by the tag. Text, image and clear-history messages all go through one private helper
 * and differ only in type and content; clear-history sends empty content. The sender guid, counter
 * and creation time are serialized inside the encrypted payload, not beside it. Decrypt reverses
 * the steps: it splits off the trailing 16-byte tag, authenticates and decrypts, then deserializes
 * the JSON.
 */
using Chat_client__to__server = Calvetor.Shared.Chat.Api.Json.Chat_client__to__server;
using Calvetor.Shared.Chat.Encryption;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calvetor_client.Client.Chat;

public static class Local_message_crypto
{
    /// <summary>
    /// The same default options are used to serialize and to deserialize, so property names match
    /// in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions Json_options = new();

    public static Chat_client__to__server.Poll.Message Chat__encrypt_text(
        string The_message_content,
        System.Guid Sender_client_guid,
        long Message_counter,
        string conversation__local_encryption__key
    )
    {
        return Chat__encrypt_inner_message(
            Message_type.Text,
            The_message_content,
            Sender_client_guid,
            Message_counter,
            conversation__local_encryption__key
        );
    }

    public static Chat_client__to__server.Poll.Message Chat__encrypt_image(
        string Message_content,
        System.Guid Sender_client_guid,
        long Message_counter,
        string conversation__local_encryption__key
    )
    {
        return Chat__encrypt_inner_message(
            Message_type.Image,
            Message_content,
            Sender_client_guid,
            Message_counter,
            conversation__local_encryption__key
        );
    }

    public static Chat_client__to__server.Poll.Message Chat__encrypt_clear_history(
        System.Guid Sender_client_guid,
        long Message_counter,
        string conversation__local_encryption__key
    )
    {
        return Chat__encrypt_inner_message(
            Message_type.Clear_history,
            string.Empty,
            Sender_client_guid,
            Message_counter,
            conversation__local_encryption__key
        );
    }

    /// <summary>
    /// Shared by all three public encrypt methods; only the type and content differ between them.
    /// </summary>
    private static Chat_client__to__server.Poll.Message Chat__encrypt_inner_message(
        Message_type Message_type,
        string The_message_content,
        System.Guid Sender_client_guid,
        long Message_counter,
        string conversation__local_encryption__key
    )
    {
        Inner_message inner_message = new()
        {
            Message_type = Message_type,
            Message_content = The_message_content,
            Sender_client_guid = Sender_client_guid,
            Message_counter = Message_counter,
            Created_utc = System.DateTime.UtcNow
        };

        // FromBase64String throws FormatException on invalid base64. AesGcm accepts only 16-, 24-
        // or 32-byte keys and throws on any other length.
        byte[] key = System.Convert.FromBase64String(conversation__local_encryption__key);
        // A fresh random 12-byte nonce is made for each message and sent with it, because
        // decryption needs the same nonce.
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] plaintext = Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(inner_message, Json_options)
        );
        // GCM output is the same length as its input, so the ciphertext buffer matches the
        // plaintext length.
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[16];

        using AesGcm aes_gcm = new(key, tag.Length);
        // Encrypt fills the ciphertext and the tag; the tag length passed to the constructor must
        // match this buffer.
        aes_gcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // The tag is appended after the ciphertext. For example, a 40-byte plaintext becomes 56
        // bytes before base64 encoding.
        return new Chat_client__to__server.Poll.Message
        {
            Nonce = System.Convert.ToBase64String(nonce),
            Ciphertext = System.Convert.ToBase64String(
                ciphertext.Concat(tag).ToArray()
            )
        };
    }

    public static Inner_message Chat__decrypt(
        Chat_client__to__server.Poll.Message The_message,
        string conversation__local_encryption__key
    )
    {
        byte[] key = System.Convert.FromBase64String(conversation__local_encryption__key);
        byte[] nonce = System.Convert.FromBase64String(The_message.Nonce);
        byte[] encrypted = System.Convert.FromBase64String(The_message.Ciphertext);
        // The last 16 bytes are the tag. A decoded blob shorter than 16 bytes makes these ranges
        // throw.
        byte[] ciphertext = encrypted[..^16];
        byte[] tag = encrypted[^16..];
        byte[] plaintext = new byte[ciphertext.Length];

        using AesGcm aes_gcm = new(key, tag.Length);
        // Decrypt throws a CryptographicException (an authentication tag mismatch) if the key,
        // nonce, ciphertext or tag do not match, so tampered data never reaches the deserializer.
        aes_gcm.Decrypt(nonce, ciphertext, tag, plaintext);

        // A JSON literal null deserializes to null and is replaced here by a default inner
        // message.
        return JsonSerializer.Deserialize<Inner_message>(
            Encoding.UTF8.GetString(plaintext),
            Json_options
        ) ?? new Inner_message();
    }
}
