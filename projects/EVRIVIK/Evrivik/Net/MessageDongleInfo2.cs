using System;

namespace Evrivik.Net
{
    /// <summary>
    /// Like MessageDongleInfoEx, with the packages as a PackageId (its four parts in the order of MessagePackageName2).
    /// </summary>
    public class MessageDongleInfo2 : IMessage
    {
        public int Flags { get; set; }

        public PackageId Packages { get; set; } = new PackageId(0, 0, 0, 0);

        public int UserLevel { get; set; }

        public ushort Burns { get; set; }

        public DateTime LastUpdate { get; set; }

        public DateTime Usage { get; set; }

        public int AllowedSoftwareOpens { get; set; }

        public int NumberSoftwareOpens { get; set; }

        public int AllowedSoftwareUsage { get; set; }

        public int UsageNumber { get; set; }

        public int TotalNumberFlashes { get; set; }

        public int CreditReflashes { get; set; }

        internal MessageDongleInfo2(int flags, PackageId packages, int userLevel, ushort burns, DateTime lastUpdate, DateTime usage, int allowedSoftwareOpens, int numberSoftwareOpens, int allowedSoftwareUsage, int usageNumber, int totalNumberFlashes, int creditReflashes)
        {
            Flags = flags;
            Packages = packages;
            UserLevel = userLevel;
            Burns = burns;
            LastUpdate = lastUpdate;
            Usage = usage;
            AllowedSoftwareOpens = allowedSoftwareOpens;
            NumberSoftwareOpens = numberSoftwareOpens;
            AllowedSoftwareUsage = allowedSoftwareUsage;
            UsageNumber = usageNumber;
            TotalNumberFlashes = totalNumberFlashes;
            CreditReflashes = creditReflashes;
        }

        internal MessageDongleInfo2(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.DongleInfo2; }
        }

        public void Receive(SctpClient client)
        {
            Flags = client.Client.ReadInt32();
            Packages.Lower = client.Client.ReadInt64();
            Packages.Upper = client.Client.ReadInt64();
            Packages.HigherLower = client.Client.ReadInt64();
            Packages.HigherUpper = client.Client.ReadInt64();
            UserLevel = client.Client.ReadInt32();
            Burns = client.Client.ReadUInt16();
            LastUpdate = client.Client.ReadDate();
            Usage = client.Client.ReadDate();
            AllowedSoftwareOpens = client.Client.ReadInt32();
            NumberSoftwareOpens = client.Client.ReadInt32();
            AllowedSoftwareUsage = client.Client.ReadInt32();
            UsageNumber = client.Client.ReadInt32();
            TotalNumberFlashes = client.Client.ReadInt32();
            CreditReflashes = client.Client.ReadInt32();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.DongleInfo2);
            client.Client.Write(Flags);
            client.Client.Write(Packages.Lower);
            client.Client.Write(Packages.Upper);
            client.Client.Write(Packages.HigherLower);
            client.Client.Write(Packages.HigherUpper);
            client.Client.Write(UserLevel);
            client.Client.Write(Burns);
            client.Client.Write(LastUpdate);
            client.Client.Write(Usage);
            client.Client.Write(AllowedSoftwareOpens);
            client.Client.Write(NumberSoftwareOpens);
            client.Client.Write(AllowedSoftwareUsage);
            client.Client.Write(UsageNumber);
            client.Client.Write(TotalNumberFlashes);
            client.Client.Write(CreditReflashes);
            client.Client.Send();
        }

        #endregion
    }
}
