/*
 * Reads an XML file embedded as a manifest resource in this assembly and returns it as an
 * XDocument. It fails with FileNotFoundException when no resource has the expected name.
 */
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace PelleNex
{
    class DeviceParametersResourceLoader
    {
        /// <summary>
        /// The str device parameters file name
        /// </summary>
        static string xmlConfigFile = "PelleNex.config.DeviceParameters.xml";

        #region Static Methods

        /// <summary>
        /// Loads the device parameters XML.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.IO.FileNotFoundException">Cannot find DeviceParameters.xml in assembly.</exception>
        public static XDocument DeviceParametersDocument()
        {
            XDocument document;

            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(xmlConfigFile))
            {
                // GetManifestResourceStream returns null, not an exception, for an unknown name,
                // so this check raises one instead.
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly.");
                }

                using (XmlReader reader = XmlReader.Create(stream))
                {
                    document = XDocument.Load(reader);
                }
            }

            return document;
        }

        #endregion
    }
}
