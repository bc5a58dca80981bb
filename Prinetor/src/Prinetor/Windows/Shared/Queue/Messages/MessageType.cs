/*
 * Lists the kinds of queued messages, several with a matching Reply kind, plus Error and Unknown,
 * and a success or failure state for notifications.
 */
namespace Prinetor.Windows.Shared.Queue.Messages
{
	public enum MessageType
	{
		AdUpdate = 0,
		/// <summary>
		/// Values count up from 0 in declaration order, so inserting a member renumbers every later
		/// one.
		/// </summary>
		ClientNotification,
		OrgSettingsChanged,
		PeopleSearch,
		PeopleSearchReply,
		GetPerson,
		GetPersonReply,
		RunAudit,
        Ping,
        PingReply,
        OuSearch,
        OuList,
        OuSearchReply,
        AdPropertySearch,
        AdPropertySearchReply,
        SkypeMessage,
        LogShipMessage,
        LogShipReplyMessage,

        UpdateMessage,

		Error,
		Unknown
	}

    public enum NotificationState
    {
        Success,
        Failure
    }
}
