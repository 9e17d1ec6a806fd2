// Stand-in for Microsoft.Exchange.WebServices, whose server can't be had here. Building requests works; every call
// that would reach the server fails as it does when the server is unreachable.
using System;
using System.Collections;
using System.Collections.Generic;
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2013 }
    public enum WellKnownFolderName { PublicFoldersRoot }
    public enum FolderTraversal { Shallow }
    public enum ItemTraversal { Shallow }
    public enum BasePropertySet { IdOnly }
    public enum LogicalOperator { And }
    public enum SendInvitationsMode { SendToNone }
    public class ExchangeCredentials { }
    public class WebCredentials : ExchangeCredentials { public WebCredentials(string username, string password) { } }
    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { }
        public ExchangeCredentials Credentials { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public Uri Url { get; set; }
        /// <summary>
        /// Throws System.Net.Http.HttpRequestException, whereas the EWS Managed API reports an
        /// unreachable server as ServiceRequestException with this message, so a handler that
        /// catches only ServiceRequestException does not see these failures.
        /// </summary>
        public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ViewBase view) => throw new System.Net.Http.HttpRequestException("The request failed. Unable to connect to the remote server.");
    }
    public class FolderId { public FolderId(WellKnownFolderName folderName) { } }
    public class ViewBase { }
    public class FolderView : ViewBase { public FolderView(int pageSize) { } public FolderTraversal Traversal { get; set; } }
    public class ItemView : ViewBase { public ItemView(int pageSize) { } public PropertySet PropertySet { get; set; } public ItemTraversal Traversal { get; set; } }
    public class PropertyDefinitionBase { }
    public class PropertySet { public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { } }
    public static class ItemSchema { public static readonly PropertyDefinitionBase Subject = new PropertyDefinitionBase(); }
    public static class AppointmentSchema { public static readonly PropertyDefinitionBase Start = new PropertyDefinitionBase(); public static readonly PropertyDefinitionBase End = new PropertyDefinitionBase(); }
    public abstract class SearchFilter
    {
        public sealed class SearchFilterCollection : SearchFilter { public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters) { } }
        public sealed class IsGreaterThanOrEqualTo : SearchFilter { public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value) { } }
        public sealed class IsLessThan : SearchFilter { public IsLessThan(PropertyDefinitionBase propertyDefinition, object value) { } }
    }
    public class Folder
    {
        public static Folder Bind(ExchangeService service, FolderId id) => throw new System.Net.Http.HttpRequestException("The request failed. Unable to connect to the remote server.");
        public string DisplayName => null;
        public FolderId Id => null;
        public FindFoldersResults FindFolders(FolderView view) => throw new System.Net.Http.HttpRequestException("The request failed. Unable to connect to the remote server.");
    }
    public class FindFoldersResults : IEnumerable<Folder> { public IEnumerator<Folder> GetEnumerator() { yield break; } IEnumerator IEnumerable.GetEnumerator() => GetEnumerator(); }
    public class FindItemsResults<T> : IEnumerable<T> { public IEnumerator<T> GetEnumerator() { yield break; } IEnumerator IEnumerable.GetEnumerator() => GetEnumerator(); }
    public class MessageBody { public string Text { get; set; } public static implicit operator MessageBody(string textBody) => new MessageBody { Text = textBody }; }
    /// <summary>
    /// Discards the address and returns nothing, while EWS's AttendeeCollection.Add appends an
    /// Attendee to the appointment and returns it.
    /// </summary>
    public class AttendeeCollection { public void Add(string smtpAddress) { } }
    public class Item
    {
        public MessageBody Body { get; set; }
        public void Load() => throw new System.Net.Http.HttpRequestException("The request failed. Unable to connect to the remote server.");
    }
    public class Appointment : Item
    {
        public Appointment(ExchangeService service) { }
        public string Subject { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public AttendeeCollection RequiredAttendees { get; } = new AttendeeCollection();
        public void Save(FolderId destinationFolderId, SendInvitationsMode sendInvitationsMode) => throw new System.Net.Http.HttpRequestException("The request failed. Unable to connect to the remote server.");
    }
}
