/*
 * WCF client for the Exchange web service's FindItem call. ExchangeServicePortTypeClient opens a
 * channel from the binding and address the caller supplies and sends a FindItemRequest: optional
 * SOAP headers plus a FindItemType body that asks for a calendar view of distinguished folders.
 * XmlSerializer writes and reads every type, so the attributes alone fix element names and
 * namespaces: request and response wrappers use the messages namespace, and items, folders and
 * views use the types namespace. A reply unwraps as FindItemResponseType, ResponseMessages,
 * FindItemResponseMessage, RootFolder, Items and then CalendarItem, with casts needed where a
 * field is typed object or as a base class.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The Exchange web service client, as a service reference generates it, cut down to FindItem
// and the types that its request and calendar-item response use.
namespace Exchange365WS
{
    internal static class Namespaces
    {
        internal const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        internal const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    [ServiceContract(Namespace = Namespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// A ReplyAction of "*" accepts a reply with any action. SupportFaults makes SOAP faults go
        /// through the XmlSerializer as well.
        /// </summary>
        [OperationContract(Action = Namespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        /// <summary>
        /// There is no configuration-based constructor, so the binding and endpoint always come
        /// from the caller.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// A SOAP fault or transport failure surfaces as an exception thrown from this call.
        /// </summary>
        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Because the contract is unwrapped, the header fields go straight into the SOAP header and
    /// FindItem becomes the body's only element, with no wrapper element around them.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = Namespaces.Types)] public ExchangeImpersonationType ExchangeImpersonation;
        [MessageHeader(Namespace = Namespaces.Types)] public SerializedSecurityContextType SerializedSecurityContext;
        [MessageHeader(Namespace = Namespaces.Types)] public MailboxCultureType MailboxCulture;
        [MessageHeader(Namespace = Namespaces.Types)] public RequestServerVersion RequestServerVersion;
        [MessageHeader(Namespace = Namespaces.Types)] public DateTimePrecisionType DateTimePrecision;
        [MessageHeader(Namespace = Namespaces.Types)] public TimeZoneContextType TimeZoneContext;
        [MessageBodyMember(Namespace = Namespaces.Messages, Order = 0)] public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, SerializedSecurityContextType serializedSecurityContext,
            MailboxCultureType mailboxCulture, RequestServerVersion requestServerVersion, DateTimePrecisionType dateTimePrecision,
            TimeZoneContextType timeZoneContext, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            SerializedSecurityContext = serializedSecurityContext;
            MailboxCulture = mailboxCulture;
            RequestServerVersion = requestServerVersion;
            DateTimePrecision = dateTimePrecision;
            TimeZoneContext = timeZoneContext;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// The field carries a suffix because a C# member cannot share its enclosing type's name;
        /// Name still maps it to the FindItemResponse element.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = Namespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = Namespaces.Types)] public class ExchangeImpersonationType { }
    [XmlType(Namespace = Namespaces.Types)] public class SerializedSecurityContextType { }
    [XmlType(Namespace = Namespaces.Types)] public class MailboxCultureType { }
    [XmlType(Namespace = Namespaces.Types)] public class RequestServerVersion { }
    [XmlType(Namespace = Namespaces.Types)] public class TimeZoneContextType { }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DateTimePrecisionType { Seconds, Milliseconds }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemType
    {
        [XmlElement(Order = 0)] public ItemResponseShapeType ItemShape;
        /// <summary>
        /// Although the field is typed object, only a CalendarViewType is mapped, written as
        /// CalendarView; any other type makes serialization fail.
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)] public object Item;
        /// <summary>
        /// This serializes as a ParentFolderIds element holding one DistinguishedFolderId child per
        /// entry; that is the only folder id type mapped here.
        /// </summary>
        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Namespaces.Types)]
        public BaseFolderIdType[] ParentFolderIds;
        /// <summary>
        /// The attribute is always written, and a field left unset sends Shallow, the enum's first
        /// value.
        /// </summary>
        [XmlAttribute] public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemResponseShapeType
    {
        /// <summary>
        /// A field left unset sends IdOnly, the enum's first value.
        /// </summary>
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarViewType
    {
        [XmlAttribute] public int MaxEntriesReturned;
        /// <summary>
        /// Follows the XmlSerializer Specified convention: MaxEntriesReturned is written only while
        /// this flag is true.
        /// </summary>
        [XmlIgnore] public bool MaxEntriesReturnedSpecified;
        /// <summary>
        /// Both dates are always written, and their form follows DateTime.Kind: a UTC value ends in
        /// Z, a local one carries its offset, and an unspecified one has neither.
        /// </summary>
        [XmlAttribute] public DateTime StartDate;
        [XmlAttribute] public DateTime EndDate;
    }

    [XmlType(Namespace = Namespaces.Types)]
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    public abstract class BaseFolderIdType { }

    [XmlType(Namespace = Namespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute] public DistinguishedFolderIdNameType Id;
    }

    /// <summary>
    /// The lowercase member name is written as it stands, giving Id="calendar".
    /// </summary>
    [XmlType(Namespace = Namespaces.Types)]
    public enum DistinguishedFolderIdNameType { calendar }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = Namespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read into Items.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    [XmlType(Namespace = Namespaces.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string MessageText;
        public string ResponseCode;
        /// <summary>
        /// A reply that leaves out this attribute reads as Success, the enum's zero value.
        /// </summary>
        [XmlAttribute] public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public enum ResponseClassType { Success, Warning, Error }

    [XmlType(Namespace = Namespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// A caller must cast this to ArrayOfRealItemsType to reach the items.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))] public object Item;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are read, each as a CalendarItemType held in an ItemType
        /// slot.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))] public ItemType[] Items;
    }

    [XmlType(Namespace = Namespaces.Types)]
    [XmlInclude(typeof(CalendarItemType))]
    public class ItemType
    {
        public ItemIdType ItemId;
        public string Subject;
        /// <summary>
        /// Expects Categories with one String child per category; with no Categories element the
        /// array stays null.
        /// </summary>
        [XmlArrayItem("String", IsNullable = false)] public string[] Categories;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute] public string Id;
        [XmlAttribute] public string ChangeKey;
    }

    [XmlType(Namespace = Namespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start;
        public DateTime End;
        public bool IsAllDayEvent;
        public string Location;
    }
}
