/*
 * Names the client sounds: received message, received image and user online.
 */
namespace Calvetor_client.Client.Sound;

public enum enum__client_sound
{
    Received_message,
    Received_image,
    User_online
}
