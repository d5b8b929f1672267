namespace Evrivik.Net
{
    /// <summary>
    /// Registers a new user with contact details and login; fifteen strings in the order of the
    /// constructor. The server answers Accepted or Denied.
    /// </summary>
    public class MessageAddRacer : IMessage
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Company { get; set; }

        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string ZipCode { get; set; }

        public string Country { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        public string Email { get; set; }

        public string Website { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        internal MessageAddRacer(string firstName, string lastName, string company, string address1, string address2, string city, string state, string zipCode, string country, string phone, string fax, string email, string website, string username, string password)
        {
            FirstName = firstName;
            LastName = lastName;
            Company = company;
            Address1 = address1;
            Address2 = address2;
            City = city;
            State = state;
            ZipCode = zipCode;
            Country = country;
            Phone = phone;
            Fax = fax;
            Email = email;
            Website = website;
            Username = username;
            Password = password;
        }

        internal MessageAddRacer(SctpClient client)
        {
            Receive(client);
        }

        #region IMessage Members

        public MessageType MessageType
        {
            get { return MessageType.AddRacer; }
        }

        public void Receive(SctpClient client)
        {
            FirstName = client.Client.ReadString();
            LastName = client.Client.ReadString();
            Company = client.Client.ReadString();
            Address1 = client.Client.ReadString();
            Address2 = client.Client.ReadString();
            City = client.Client.ReadString();
            State = client.Client.ReadString();
            ZipCode = client.Client.ReadString();
            Country = client.Client.ReadString();
            Phone = client.Client.ReadString();
            Fax = client.Client.ReadString();
            Email = client.Client.ReadString();
            Website = client.Client.ReadString();
            Username = client.Client.ReadString();
            Password = client.Client.ReadString();
        }

        public void Send(SctpClient client)
        {
            client.Client.Write((ushort)MessageType.AddRacer);
            client.Client.Write(FirstName);
            client.Client.Write(LastName);
            client.Client.Write(Company);
            client.Client.Write(Address1);
            client.Client.Write(Address2);
            client.Client.Write(City);
            client.Client.Write(State);
            client.Client.Write(ZipCode);
            client.Client.Write(Country);
            client.Client.Write(Phone);
            client.Client.Write(Fax);
            client.Client.Write(Email);
            client.Client.Write(Website);
            client.Client.Write(Username);
            client.Client.Write(Password);
            client.Client.Send();
        }

        #endregion
    }
}
