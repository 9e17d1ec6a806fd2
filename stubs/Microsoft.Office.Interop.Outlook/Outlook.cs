// Stand-in for Microsoft.Office.Interop.Outlook. Outlook is a host program that is not here: creating the Application
// fails as it does on a machine without Outlook (COMException, class not registered), so the program shows its own messages.
using System;
using System.Collections;
using System.Collections.Generic;
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1 }
    public enum OlMailRecipientType { olTo = 1, olCC = 2 }
    public class Application
    {
        public Application() { throw new System.Runtime.InteropServices.COMException("Retrieving the COM class factory for component {0006F03A-0000-0000-C000-000000000046} failed: Class not registered (0x80040154 (REGDB_E_CLASSNOTREG)).", unchecked((int)0x80040154)); }
        public object CreateItem(OlItemType ItemType) => throw new NotSupportedException();
        public Explorer ActiveExplorer() => null;
        public NameSpace GetNamespace(string Type) => throw new NotSupportedException();
    }
    public class Explorer { public Selection Selection => null; }
    public class Selection : IEnumerable { public int Count => 0; public object this[object Index] => null; public IEnumerator GetEnumerator() { yield break; } }
    public class NameSpace
    {
        public Stores Stores => null;
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null) => null;
        public object OpenSharedItem(string Path) => null;
    }
    public class Stores : IEnumerable { public IEnumerator GetEnumerator() { yield break; } }
    public class Store { public string StoreID => null; }
    public class MailItem
    {
        public string Subject { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public DateTime SentOn { get; set; }
        public string To { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public Recipients Recipients { get; } = new Recipients();
        public Attachments Attachments { get; } = new Attachments();
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public void Display(object Modal = null) { }
        public void Save() { }
        /// <summary>
        /// Writes no file, unlike Outlook's MailItem.SaveAs, which saves the item to Path.
        /// </summary>
        public void SaveAs(string Path, object Type = null) { }
    }
    public class AppointmentItem
    {
        public string Subject { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Location { get; set; }
        public string Body { get; set; }
        public void Display(object Modal = null) { }
    }
    /// <summary>
    /// Returns a new Recipient whose Address is the given name but keeps nothing, so enumerating
    /// Recipients stays empty; Outlook's Recipients.Add appends the recipient to the collection.
    /// </summary>
    public class Recipients : IEnumerable { public Recipient Add(string Name) => new Recipient { Name = Name, Address = Name }; public IEnumerator GetEnumerator() { yield break; } }
    public class Recipient
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public int Type { get; set; }
        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
        public AddressEntry AddressEntry => null;
    }
    public class Attachments { public object Add(object Source, object Type = null, object Position = null, object DisplayName = null) => null; }
    public class PropertyAccessor { public object GetProperty(string SchemaName) => null; }
    public class AddressEntry { public ExchangeUser GetExchangeUser() => null; }
    public class ExchangeUser { public string PrimarySmtpAddress => null; }
}
