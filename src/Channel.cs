/*
 * Holds the state of one named chat channel: its owning Account, its topic, mode and key strings,
 * and the list of clients joined to it. Each field is exposed through a plain get/set property
 * that does no checking.
 */
using System;
using System.Collections.Generic;

namespace PelriLin
{
    class Channel
    {
        Account my_Owner;
        String my_Topic;
        String my_Modes;
        String my_Key;
        String my_Name;
        /// <summary>
        /// The Joined setter swaps in the caller's list object. It does not copy it.
        /// </summary>
        List<Client> my_Joined;
        
        // Getters & Setters
        public Account Owner { get => my_Owner; set => my_Owner = value; }
        public String Topic { get => my_Topic; set => my_Topic = value; }
        public String Modes { get => my_Modes; set => my_Modes = value; }
        public String Key { get => my_Key; set => my_Key = value; }
        public String Name { get => my_Name; set => my_Name = value; }
        public List<Client> Joined { get => my_Joined; set => my_Joined = value; }

        /// <summary>
        /// A new channel starts with no joined clients, no topic, no modes and no key.
        /// </summary>
        public Channel(String Name, Account Owner)
        {
            this.Name = Name;
            this.Owner = Owner;
            this.Modes = "";
            this.Key = "";
            // Topic is left null here, while Modes and Key start as empty strings. The joined list
            // starts empty with capacity zero.
            this.Joined = new List<Client>(0);
        }
    }
}
