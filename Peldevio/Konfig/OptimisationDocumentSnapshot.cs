/*
 * Parses an XML fragment under a temporary Snapshot root and keeps the outer XML of a top-level
 * Optimisation element, or an empty string if there is none. Optimisation builds an OptimisationV4
 * from that stored string on each read. Equals compares only that string.
 */
using System.Xml;

namespace Peldevio.Konfig
{
    public class OptimisationDocumentSnapshot
    {
        private readonly string iOptimisationXml;

        public OptimisationDocumentSnapshot(string aXmlFragment)
        {
            var doc = new XmlDocument();
            // With no resolver, no external DTD or entity is fetched while parsing.
            doc.XmlResolver = null;
            // The wrapper root lets a fragment with several sibling elements parse as one
            // document. Malformed XML makes LoadXml throw from the constructor.
            doc.LoadXml("<Snapshot>" + aXmlFragment + "</Snapshot>");

            var optimisationNode = doc.SelectSingleNode("/Snapshot/Optimisation");

            iOptimisationXml = optimisationNode != null ? optimisationNode.OuterXml : string.Empty;
        }

        public OptimisationV4 Optimisation
        { 
            get
            {
                return new OptimisationV4Factory().Create(iOptimisationXml);
            }
        }

        public string OptimisationXml
        {
            get
            {
                return iOptimisationXml;
            }
        }

        public string XmlFragment
        {
            get
            {
                return iOptimisationXml;
            }
        }

        public bool Equals(OptimisationDocumentSnapshot aOther)
        {
            if (iOptimisationXml != aOther.iOptimisationXml)
            {
                return false;
            }

            return true;
        }
    }
}
