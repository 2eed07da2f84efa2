using System.Collections.Generic;

namespace PelriLin
{
    class Account
    {
        private string _Nickname;
        public string Nickname
        {
            get { return _Nickname; }
            set { _Nickname = value; }
        }

        private string _HashedPass;
        public string HashedPass
        {
            get { return _HashedPass; }
            set { _HashedPass = value; }
        }

        private List<Friend> _Friends;
        public List<Friend> Friends
        {
            get { return _Friends; }
            set { _Friends = value; }
        }

        private Client _CurrentClient;
        public Client CurrentClient
        {
            get { return _CurrentClient; }
            set { _CurrentClient = value; }
        }

        public Account(string Nickname, string RawPass)
        {
            this.Nickname = Nickname;
            // The nickname is hashed together with the password, so the same password gives a
            // different hash on each account, and changing Nickname later makes PassTest reject
            // the old password.
            this.HashedPass = Global.HashPass(Nickname, RawPass);
            this.Friends = new List<Friend>(0);
        }

        /// <summary>
        /// Returns true, if the RawPass provided is correct for this account.
        /// </summary>
        /// <param name="RawPass">Unhashed password to test against account.</param>
        /// <returns>True, if verification was successful, false if nickname incorrect.</returns>
        public bool PassTest(string RawPass)
        {
            // The hash is recomputed from the current Nickname on every test.
            return Global.HashPass(this.Nickname, RawPass) == this.HashedPass;
        }

        public void AddFriend(Friend Friend)
        {
            // Raising Capacity by one before Add grows the list by exactly one slot instead of
            // letting Add double it.
            Friends.Capacity += 1;
            Friends.Add(Friend);
        }
    }
}
