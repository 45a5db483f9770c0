/*
 * Stand-in for DirectOutput's table configuration. The helper only loads it and attaches it to
 * the pinball, so the table's effects are not modelled: Pinball.ReceiveData stands in for them.
 */
using System.Xml;

namespace DirectOutput.Table {
    public class Table {
        public string TableConfigurationFilename { get; set; }

        /// <summary>
        /// Throws on a malformed file.
        /// </summary>
        public static Table GetTableFromConfigXmlFile(string filename) {
            new XmlDocument().Load(filename);
            return new Table();
        }
    }
}
