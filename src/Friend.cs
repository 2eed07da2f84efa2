/*
 * Records a friendship between two accounts: the sending account, the receiving account, and
 * whether the friendship has been accepted.
 */
namespace PelriLin
{
    class Friend
    {
        Account my_Sender;
        Account my_Receiver;
        bool my_Accepted;

        public Account Sender { get => my_Sender; set => my_Sender = value; }
        public Account Receiver { get => my_Receiver; set => my_Receiver = value; }
        public bool Accepted { get => my_Accepted; set => my_Accepted = value; }

        public Friend(Account Sender, Account Receiver, bool Accepted)
        {
            this.Sender = Sender;
            this.Receiver = Receiver;
            this.Accepted = Accepted;
        }
    }
}
