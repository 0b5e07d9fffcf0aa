/*
 * Holds a list of controllers and makes a deep copy by cloning each controller into a new list. A
 * null list stays null in the copy rather than becoming empty.
 */
using System.Collections.Generic;

namespace BrideVex
{
    public class ProfileManifest
    {
        public List<Controller> Controllers;

        public ProfileManifest Clone()
        {
            ProfileManifest newManifest = new ProfileManifest();

            if (Controllers != null)
            {
                newManifest.Controllers = new List<Controller>();
                foreach (Controller controller in Controllers)
                {
                    newManifest.Controllers.Add(controller.Clone());
                }
            }

            return newManifest;
        }

    }
}
