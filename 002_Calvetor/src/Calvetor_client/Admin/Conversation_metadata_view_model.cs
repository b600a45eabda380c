/*
 * Turns a Conversation__metadata record into strings for the admin view. From__metadata copies the
 * guid and counts, converts each timestamp to local time in yyyy-MM-dd HH:mm:ss form, and turns a
 * missing last-sent date into an empty string. It then fills a second set of text properties from
 * the other part of this partial class, formatting dates there through Admin__date__text rather
 * than the inline format.
 */
using Calvetor.Shared.Chat.Api.Json.Admin_client__to__server.Command;

namespace Calvetor_client.Admin;

public sealed partial class Conversation_metadata_view_model
{
    public Guid Conversation_guid { get; set; }

    public string Conversation__metadata__date__created__local { get; set; } = string.Empty;

    public int Pending_messages__count { get; set; }

    public int Client_A__pending_message_count { get; set; }
    public string Client_A__last_sent__date__local { get; set; } = string.Empty;

    public int Client_B__pending_message_count { get; set; }
    public string Client_B__last_sent__date__local { get; set; } = string.Empty;

    /// <summary>
    /// Blank when nothing is pending, so a zero count shows no text; a count of 3 shows "3".
    /// </summary>
    public string Pending_messages__display =>
        Pending_messages__count != 0
            ? Pending_messages__count.ToString()
            : string.Empty;

    /// <summary>
    /// Builds a new view model on each call; a null argument throws NullReferenceException at the
    /// first property read.
    /// </summary>
    public static Conversation_metadata_view_model From__metadata(
        Conversation__metadata The_metadata)
    {
        var The_view_model = new Conversation_metadata_view_model
        {
            Conversation_guid = The_metadata.Conversation_guid
        };

        // Converted to local time before formatting; HH gives a 24-hour clock.
        The_view_model.Conversation__metadata__date__created__local =
            The_metadata.Conversation__metadata__date__created
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss");

        The_view_model.Pending_messages__count =
            The_metadata.Pending_messages__count;

        The_view_model.Client_A__pending_message_count =
            The_metadata.Client_A__pending_message_count;

        // The null-conditional chain stops on a null date, and ?? then supplies an empty string
        // instead of a formatted value.
        The_view_model.Client_A__last_sent__date__local =
            The_metadata.Client_A__last_sent__date?
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss")
            ?? string.Empty;

        The_view_model.Client_B__pending_message_count =
            The_metadata.Client_B__pending_message_count;

        The_view_model.Client_B__last_sent__date__local =
            The_metadata.Client_B__last_sent__date?
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss")
            ?? string.Empty;

        // The admin grid binds the text properties of the other part of this class.
        The_view_model.Date_created__text = Admin__date__text(The_metadata.Conversation__metadata__date__created);
        // Unlike Pending_messages__display, this text keeps a zero count as "0".
        The_view_model.Pending_messages__count__text = The_metadata.Pending_messages__count.ToString();
        The_view_model.Client_A__pending_message_count__text = The_metadata.Client_A__pending_message_count.ToString();
        // Nullable last-sent dates are passed to Admin__date__text as they are, null included.
        The_view_model.Client_A__last_sent__date__text = Admin__date__text(The_metadata.Client_A__last_sent__date);
        The_view_model.Client_B__pending_message_count__text = The_metadata.Client_B__pending_message_count.ToString();
        The_view_model.Client_B__last_sent__date__text = Admin__date__text(The_metadata.Client_B__last_sent__date);

        return The_view_model;
    }
}
