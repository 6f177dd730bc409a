// Stand-in for the EWS Managed API client (Microsoft.Exchange.WebServices) and the Exchange server's mailbox
// store behind it, together: only the members that ExchangeReport calls. The store is the organisation in
// the file that the environment variable EXCHANGE_STANDIN_DATA names (stubs/exchange.json); a mailbox is
// found by Name, Alias or any address, and one that the data does not hold reads as empty.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2013 }

    public enum ConnectingIdType { SmtpAddress }

    public enum WellKnownFolderName { Inbox }

    public class WebCredentials
    {
        public WebCredentials(string username, string password) { }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { Id = id; }

        public string Id { get; }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public WebCredentials Credentials { get; set; }

        public Uri Url { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, ItemView view)
        {
            var items = Store.Items(ImpersonatedUserId.Id, parentFolderName);
            var page = items.Skip(view.Offset).Take(view.PageSize).Select(i => new Item(i)).ToList();
            return new FindItemsResults<Item>(page, view.Offset + page.Count < items.Count);
        }
    }

    public class Folder
    {
        public int UnreadCount { get; private set; }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return new Folder { UnreadCount = Store.Items(service.ImpersonatedUserId.Id, name).Count(i => !i.IsRead) };
        }
    }

    public class ItemView
    {
        public ItemView(int pageSize) { PageSize = pageSize; }

        public int PageSize { get; }

        public int Offset { get; set; }
    }

    public class FindItemsResults<T>
    {
        internal FindItemsResults(IList<T> items, bool moreAvailable)
        {
            Items = new Collection<T>(items);
            MoreAvailable = moreAvailable;
        }

        public Collection<T> Items { get; }

        public bool MoreAvailable { get; }
    }

    public class Item
    {
        private readonly Store.StoredItem _stored;
        private bool _loaded;

        internal Item(Store.StoredItem stored) { _stored = stored; }

        public bool HasAttachments => _stored.Attachments.Count > 0;

        /// <summary>Attachments are not sent with FindItems: they are read after Load()</summary>
        public IEnumerable<Attachment> Attachments => _loaded
            ? _stored.Attachments
            : throw new InvalidOperationException("You must load or assign this property before you can read its value.");

        public void Load() { _loaded = true; }
    }

    public class Attachment
    {
        public string Name { get; set; }

        public int Size { get; set; }
    }

    internal static class Store
    {
        internal class StoredItem
        {
            public bool IsRead { get; set; }
            public List<Attachment> Attachments { get; set; } = new List<Attachment>();
        }

        internal class StoredFolder
        {
            public string FolderType { get; set; }
            public List<StoredItem> Items { get; set; } = new List<StoredItem>();
        }

        internal class StoredMailbox
        {
            public string Name { get; set; }
            public string Alias { get; set; }
            public string PrimarySmtpAddress { get; set; }
            public List<string> EmailAddresses { get; set; } = new List<string>();
            public List<StoredFolder> Folders { get; set; } = new List<StoredFolder>();
        }

        private class Organisation
        {
            public List<StoredMailbox> Mailboxes { get; set; } = new List<StoredMailbox>();
        }

        private static readonly Organisation Data = JsonSerializer.Deserialize<Organisation>(
            File.ReadAllText(Environment.GetEnvironmentVariable("EXCHANGE_STANDIN_DATA")));

        internal static List<StoredItem> Items(string identity, WellKnownFolderName folder)
        {
            var mailbox = Data.Mailboxes.FirstOrDefault(m =>
                new[] { m.Name, m.Alias, m.PrimarySmtpAddress }
                    .Concat(m.EmailAddresses.Select(a => a.Substring(a.IndexOf(':') + 1)))
                    .Contains(identity, StringComparer.OrdinalIgnoreCase));
            if (mailbox == null)
                return new List<StoredItem>();
            return mailbox.Folders.Where(f => f.FolderType == folder.ToString()).SelectMany(f => f.Items).ToList();
        }
    }
}
