/*
 * Models one action as stored in a profile manifest with Newtonsoft.Json, plus runtime-only fields
 * kept out of the JSON. The helpers read Image and Title entries from the States array. They
 * prefer the object at the current State index and otherwise take the first state that has the
 * entry. Clone makes an independent copy with a fresh actionKey, and equality rests on that key
 * alone.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BrideVex.Models
{
    public class Action : IEquatable<Action>
    {
        /// <summary>
        /// Ignored by the serializer, so it stays Guid.Empty unless code sets it; actions that were
        /// never given a key compare equal.
        /// </summary>
        [JsonIgnore]
        public Guid actionKey { get; set; }
        [JsonIgnore]
        public string imagePath { get; set; }
        /// <summary>
        /// The folder that SaveNewProfile joins each image string to when it copies an action's
        /// images into a profile.
        /// </summary>
        [JsonIgnore]
        public string assetFolder { get; set; }
        public string ActionID { get; set; }
        public List<Action> Actions { get; set; }
        public JObject Encoder { get; set; }
        public bool LinkedTitle { get; set; }
        public string Name { get; set; }
        public JObject Settings { get; set; }
        public int State { get; set; } = 0;
        public JArray States { get; set; }
        public string UUID { get; set; }

        public string GetMainImage()
        {
            if (States != null)
            {
                // A negative State makes ElementAt throw, while a State past the end skips to the
                // scan below. Example: State 1 with States [{Image:a},{Title:t}] has no Image at
                // index 1, so the loop returns a.
                if (State < States.Count && ((JObject)States.ElementAt(State)).TryGetValue("Image", out JToken val))
                {
                    return val.ToString();
                }
                foreach (JToken state in States)
                {
                    if (((JObject)state).TryGetValue("Image", out JToken val2))
                    {
                        return val2.ToString();
                    }
                }
            }
            return null;
        }

        public string GetMainTitle()
        {
            if (States != null)
            {
                if (State < States.Count && ((JObject)States.ElementAt(State)).TryGetValue("Title", out JToken val))
                {
                    return val.ToString();
                }
                foreach (JToken state in States)
                {
                    if (((JObject)state).TryGetValue("Title", out JToken val2))
                    {
                        return val2.ToString();
                    }
                }
            }
            return null;
        }

        public List<string> GetAllImages()
        {
            List<string> images = new List<string>();
            if (States != null)
            {
                foreach (JToken state in States)
                {
                    // Empty Image strings are skipped; duplicates across states are kept.
                    if (((JObject)state).TryGetValue("Image", out JToken im) && im != null && im.ToString().Length > 0)
                        images.Add(im.ToString());
                }
            }
            return images;
        }
        public Action Clone()
        {
            // Settings and States are deep-cloned so edits to the copy leave the source untouched;
            // Actions, Encoder, ActionID and LinkedTitle are left unset, and null strings become
            // empty.
            Action a = new Action();
            a.actionKey = Guid.NewGuid();
            a.Name = Name != null ? Name : "";
            if (Settings != null)
                a.Settings = Settings.DeepClone() as JObject;
            a.State = State;
            if (States != null)
                a.States = States.DeepClone() as JArray;
            a.UUID = UUID != null ? UUID : "";
            a.imagePath = imagePath != null ? imagePath : "";
            a.assetFolder = assetFolder != null ? assetFolder : "";

            return a;
        }

        public bool Equals(Action other)
        {
            return this.actionKey.Equals(other.actionKey);
        }
    }
}
