using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.WebServices.Data;

namespace PSConsoleTest
{
    public class EWSConfig
    {
        public ExchangeVersion serverVersion;
        public string serverComputerName;
        public string userName;
        public string userPassword;
    }

    /// <summary>
    /// Exchange Web Services reports over one mailbox, impersonated by its SMTP address
    /// </summary>
    public class EWSConnector
    {
        public static bool _isDebug;

        private const int PageSize = 100;

        public int GetUnreadCount(string mailbox, EWSConfig cfg)
        {
            return Folder.Bind(Connect(mailbox, cfg), WellKnownFolderName.Inbox).UnreadCount;
        }

        public void GetAttachmentInfo(string mailbox, out int attachmentCount, out long attachmentSize, EWSConfig cfg)
        {
            int count = 0;
            long size = 0;
            ForEachInboxAttachment(mailbox, cfg, attachment =>
            {
                count++;
                size += attachment.Size;
            });
            attachmentCount = count;
            attachmentSize = size;
        }

        public void GetAttachmentExtensionStat(string mailbox, List<string> extList, List<int> countList,
            List<long> totalSizeList, EWSConfig cfg)
        {
            ForEachInboxAttachment(mailbox, cfg, attachment =>
            {
                string ext = Path.GetExtension(attachment.Name ?? "").TrimStart('.').ToLower();
                int i = extList.IndexOf(ext);
                if (i < 0)
                {
                    extList.Add(ext);
                    countList.Add(0);
                    totalSizeList.Add(0);
                    i = extList.Count - 1;
                }
                countList[i]++;
                totalSizeList[i] += attachment.Size;
            });
        }

        private static ExchangeService Connect(string mailbox, EWSConfig cfg)
        {
            var service = new ExchangeService(cfg.serverVersion);
            service.Credentials = new WebCredentials(cfg.userName, cfg.userPassword);
            service.Url = new Uri("https://" + cfg.serverComputerName + "/EWS/Exchange.asmx");
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
            return service;
        }

        private static void ForEachInboxAttachment(string mailbox, EWSConfig cfg, Action<Attachment> onAttachment)
        {
            var service = Connect(mailbox, cfg);
            var view = new ItemView(PageSize);
            FindItemsResults<Item> found;
            do
            {
                found = service.FindItems(WellKnownFolderName.Inbox, view);
                foreach (var item in found.Items)
                {
                    if (!item.HasAttachments)
                        continue;
                    item.Load();
                    foreach (var attachment in item.Attachments)
                    {
                        if (_isDebug)
                            Program.Log("Mailbox {0} attachment '{1}' size {2}", mailbox, attachment.Name, attachment.Size);
                        onAttachment(attachment);
                    }
                }
                view.Offset += found.Items.Count;
            } while (found.MoreAvailable);
        }
    }
}
