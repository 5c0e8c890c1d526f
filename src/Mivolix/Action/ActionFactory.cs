/*
 * Turns a saved settings file into an action: Create returns null for any type id that
 * IsSupportedType rejects, and otherwise deserializes the file as XML into a FacebookActionImpl,
 * which fills itself through its ReadXml.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Mivolix.DocumentCapture.Action;

namespace Mivolix.Action
{
    public class ActionFactory : IActionFactory
    {
        /// <summary>
        /// Matches FacebookActionImpl.TypeId, so saved actions come back to this factory.
        /// </summary>
        private readonly Guid TypeID = new Guid("{B499BE38-8658-408d-80C7-40F1B483B954}");

        public ActionFactory()
        {
        }

        public virtual bool IsSupportedType(Guid typeId)
        {
            return typeId == TypeID;
        }

        public virtual IAction Create(Guid typeId, string fileName)
        {
            if (!IsSupportedType(typeId))
                return null;

            XmlSerializer XSer = new XmlSerializer(typeof(FacebookActionImpl));
            using (StreamReader StReader = new StreamReader(fileName))
            {
                return (FacebookActionImpl)XSer.Deserialize(StReader);
            }
        }

        public Guid[] GetSupportedTypeId()
        {
            return new Guid[] { TypeID };
        }
    }
}
