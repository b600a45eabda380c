using System.Media;

namespace Calvetor_client.Client.Sound;

/// <summary>
/// Plays the client's notification sounds with Windows' system sounds, so no sound files have to
/// ship with the client.
/// </summary>
public sealed class Client_sound_engine
{
    private readonly Action<string> log;

    public Client_sound_engine(Action<string> The_log)
    {
        log = The_log;
    }

    public bool bSound_on { get; set; } = true;

    public void Sound__play(enum__client_sound The_client_sound)
    {
        if (!bSound_on)
        {
            return;
        }

        try
        {
            SystemSound system_sound = The_client_sound switch
            {
                enum__client_sound.Received_image => SystemSounds.Exclamation,
                enum__client_sound.User_online => SystemSounds.Beep,
                _ => SystemSounds.Asterisk
            };

            system_sound.Play();
        }
        catch (Exception ex)
        {
            // A missing sound device must never break message handling.
            log("Sound failed: " + ex.Message);
        }
    }
}
