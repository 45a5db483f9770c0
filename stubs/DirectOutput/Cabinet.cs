/*
 * Stand-in for DirectOutput's cabinet. The cabinet XML holds <OutputControllers> and <Toys>, each
 * child element named after its class and its properties as child elements. Update hands every
 * LedStrip's blended pixels to its controller, three values per pixel from output
 * (FirstLedNumber - 1) * 3 + 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using DirectOutput.Cab.Out;
using DirectOutput.Cab.Toys.Hardware;

namespace DirectOutput.Cab {
    public class Cabinet {
        public List<object> Toys { get; } = new List<object>();
        public List<OutputController> OutputControllers { get; } = new List<OutputController>();
        public string CabinetConfigurationFilename { get; set; }

        public static Cabinet GetCabinetFromConfigXmlFile(string filename) {
            XmlDocument xml = new XmlDocument();
            xml.Load(filename);
            Cabinet cabinet = new Cabinet { CabinetConfigurationFilename = Path.GetFullPath(filename) };
            foreach (XmlElement element in Children(xml.DocumentElement, "OutputControllers")) cabinet.OutputControllers.Add((OutputController)Create(typeof(OutputController).Namespace, element));
            foreach (XmlElement element in Children(xml.DocumentElement, "Toys")) cabinet.Toys.Add(Create(typeof(LedStrip).Namespace, element));
            return cabinet;
        }
        private static IEnumerable<XmlElement> Children(XmlElement parent, string name) {
            XmlElement list = parent[name];
            return list == null ? Enumerable.Empty<XmlElement>() : list.ChildNodes.OfType<XmlElement>();
        }
        private static object Create(string space, XmlElement element) {
            Type type = typeof(Cabinet).Assembly.GetType(space + "." + element.Name);
            if (type == null) throw new InvalidOperationException("Unknown cabinet element " + element.Name + ".");
            object item = Activator.CreateInstance(type);
            foreach (XmlElement property in element.ChildNodes.OfType<XmlElement>()) {
                PropertyInfo info = type.GetProperty(property.Name);
                if (info == null) throw new InvalidOperationException(element.Name + " has no property " + property.Name + ".");
                info.SetValue(item, Convert.ChangeType(property.InnerText.Trim(), info.PropertyType, CultureInfo.InvariantCulture), null);
            }
            return item;
        }

        public void Update() {
            foreach (LedStrip strip in Toys.OfType<LedStrip>()) {
                ISupportsSetValues controller = OutputControllers.FirstOrDefault(candidate => candidate.Name == strip.OutputControllerName) as ISupportsSetValues;
                if (controller != null) controller.SetValues((strip.FirstLedNumber - 1) * 3 + 1, strip.Render());
            }
        }
    }
}
