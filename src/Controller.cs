/*
 * Holds a controller's actions keyed by "column,row" strings, the form Profile looks them up in,
 * plus two small data records; Clone copies the action map entry by entry.
 */
using System.Collections.Generic;

namespace BrideVex
{
    using BrideVex.Models;
    public class Controller
    {
        public Dictionary<string, Action> Actions { get; set; } = null;
        public string Type { get; set; }

        public Controller Clone()
        {
            Controller c = new Controller();
            if (this.Actions != null)
            {
                c.Actions = new Dictionary<string, Action>();
                foreach (KeyValuePair<string, Action> pair in this.Actions)
                {
                    // Each copy gets a new actionKey, so cloned actions never equal the originals;
                    // a null Actions map stays null in the clone.
                    c.Actions.Add(pair.Key, pair.Value.Clone());
                }
            }
            c.Type = Type;
            return c;
        }
    }
    public class Device
    {
        public string Model;
        public string UUID;
    }
    public class PagesObject
    {
        public string Current;
        public List<string> Pages;
    }
}
