/*
 * Builds the tuner's table and scaling lookups from XML definitions picked by an identifier read
 * out of the loaded ROM. Load_XML reads four bytes at a fixed ROM offset, turns them into an
 * eight-character hex ID and hands it to XML_Load_XMLID, whose returned stack of XmlDocuments is
 * kept in the xmlStack field. It then walks a copy of that stack one document at a time, merging
 * each named scaling element into the scalings Hashtable and each named table element, with its
 * axis children, into the maps Hashtable. All stored values are attribute strings keyed by
 * attribute name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Timers;
using System.Xml;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace QuavaRex
{
    public partial class Live_Tuner : Form
    {
        /// <summary>
        /// Rebuilds maps and scalings only when a definition stack comes back; if XML_Load_XMLID
        /// returns null, xmlStack becomes null and the maps and scalings from any earlier call are
        /// left as they were.
        /// </summary>
        private void Load_XML()
        {
            xmlStack = new Stack();

            byte[] temp = LocalROM_Query(0x5002A, 0x04);

            // Each byte becomes two uppercase hex digits, so bytes 0x12, 0x0A, 0xFF, 0x03 give the
            // ID "120AFF03"; leading zeros are kept by the X2 format.
            string xmlid = temp[0].ToString("X2") + temp[1].ToString("X2") + temp[2].ToString("X2") + temp[3].ToString("X2");

            // The fresh empty stack is passed in and the field is replaced by whatever comes back,
            // which may be null.
            xmlStack = XML_Load_XMLID(xmlStack, xmlid);

            if (xmlStack != null)
            {
                // Fresh tables on each successful load, so entries from a previously loaded
                // definition cannot carry over.
                maps = new Hashtable();
                scalings = new Hashtable();
                // Stack.Clone makes a shallow copy in the same order, so popping the copy leaves
                // xmlStack holding every document for later use.
                Stack tempStack = (Stack)xmlStack.Clone();

                // The first Pop assumes the returned stack holds at least one document, since
                // Stack.Pop throws InvalidOperationException when empty; the cast requires every
                // item to be an XmlDocument.
                XmlDocument doc = (XmlDocument)tempStack.Pop();

                while (doc != null)
                {

                    XmlNodeList nodes;
                    XmlNode node = null;
                   
                    // GetElementsByTagName matches scaling elements at any depth in the document,
                    // not only top-level ones; elements without a name attribute are ignored.
                    XmlNodeList scalars = doc.GetElementsByTagName("scaling");
                    for (int i = 0; i < scalars.Count; i++)
                    {
                        if (scalars[i].Attributes["name"] != null)
                        {
                            // Hashtable's indexer returns null for a missing key, so an entry is
                            // created only once per name. A later document overwrites only the
                            // attributes it carries: if one document gives min="0" max="100" and
                            // the next gives only max="200", the entry ends with min "0" and max
                            // "200". Documents popped later therefore win.
                            if (scalings[scalars[i].Attributes["name"].Value] == null)
                            {
                                scalings[scalars[i].Attributes["name"].Value] = new Hashtable();
                            }
                            if (scalars[i].Attributes["toexpr"] != null)
                            {
                                ((Hashtable)scalings[scalars[i].Attributes["name"].Value])["toexpr"] = scalars[i].Attributes["toexpr"].Value;
                            }
                            if (scalars[i].Attributes["frexpr"] != null)
                            {
                                ((Hashtable)scalings[scalars[i].Attributes["name"].Value])["frexpr"] = scalars[i].Attributes["frexpr"].Value;
                            }
                            if (scalars[i].Attributes["storagetype"] != null)
                            {
                                ((Hashtable)scalings[scalars[i].Attributes["name"].Value])["storagetype"] = scalars[i].Attributes["storagetype"].Value;
                            }
                            if (scalars[i].Attributes["format"] != null)
                            {
                                ((Hashtable)scalings[scalars[i].Attributes["name"].Value])["format"] = scalars[i].Attributes["format"].Value;
                            }
                            if (scalars[i].Attributes["inc"] != null)
                            {
                                ((Hashtable)scalings[scalars[i].Attributes["name"].Value])["inc"] = scalars[i].Attributes["inc"].Value;
                            }
                            if (scalars[i].Attributes["min"] != null)
                            {
                                ((Hashtable)scalings[scalars[i].Attributes["name"].Value])["min"] = scalars[i].Attributes["min"].Value;
                            }
                            if (scalars[i].Attributes["max"] != null)
                            {
                                ((Hashtable)scalings[scalars[i].Attributes["name"].Value])["max"] = scalars[i].Attributes["max"].Value;
                            }
                        }
                    }
                   
                    // Like the scaling search, this picks up every element named table at any
                    // depth, so a nested table element with a name attribute also gets its own map
                    // entry.
                    nodes = doc.GetElementsByTagName("table");

                    for (int i = 0; i < nodes.Count; i++)
                    {
                        node = nodes[i];
                        if (node.Attributes["name"] != null)
                        {
                            string mapName = node.Attributes["name"].Value;
                            // Same merge rule as scalings: one entry per table name, with later
                            // documents overwriting only the attributes they supply.
                            if (maps[mapName] == null)
                            {
                                maps[mapName] = new Hashtable();
                            }
                            if (node.Attributes["name"] != null)
                            {
                                ((Hashtable)maps[mapName])["name"] = node.Attributes["name"].Value;
                            }
                            if (node.Attributes["lt-memory-blk"] != null)
                            {
                                ((Hashtable)maps[mapName])["lt-memory-blk"] = node.Attributes["lt-memory-blk"].Value;
                            }
                            if (node.Attributes["lt-memory-ptr"] != null)
                            {
                                ((Hashtable)maps[mapName])["lt-memory-ptr"] = node.Attributes["lt-memory-ptr"].Value;
                            }
                            if (node.Attributes["logger"] != null)
                            {
                                ((Hashtable)maps[mapName])["logger"] = node.Attributes["logger"].Value;
                            }
                            if (node.Attributes["scaling"] != null)
                            {
                                ((Hashtable)maps[mapName])["scaling"] = node.Attributes["scaling"].Value;
                            }
                            if (node.Attributes["type"] != null)
                            {
                                ((Hashtable)maps[mapName])["type"] = node.Attributes["type"].Value;
                            }
                            if (node.Attributes["address"] != null)
                            {
                                ((Hashtable)maps[mapName])["address"] = node.Attributes["address"].Value;
                            }
                            if (node.Attributes["lt-group"] != null)
                            {
                                ((Hashtable)maps[mapName])["lt-group"] = node.Attributes["lt-group"].Value;
                            }
                            // ChildNodes lists every direct child node of the table element, and
                            // each one is checked against the axis rules below.
                            for (int j = 0; j < node.ChildNodes.Count; j++)
                            {
                                if (node.ChildNodes[j].Attributes["type"] != null)
                                {
                                    // Only the exact type strings "X Axis" and "Y Axis" record an
                                    // axis name; any other type value leaves the map unchanged.
                                    switch (node.ChildNodes[j].Attributes["type"].Value)
                                    {
                                        case "X Axis":
                                            if (node.ChildNodes[j].Attributes["name"] != null)
                                            {
                                                ((Hashtable)maps[mapName])["x-axis-name"] = node.ChildNodes[j].Attributes["name"].Value;
                                            }
                                            break;
                                        case "Y Axis":
                                            if (node.ChildNodes[j].Attributes["name"] != null)
                                            {
                                                ((Hashtable)maps[mapName])["y-axis-name"] = node.ChildNodes[j].Attributes["name"].Value;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                // Axis details are matched by name against the recorded axis name
                                // rather than by position. Because the type switch runs first in
                                // the same iteration, a child like type="X Axis" name="RPM"
                                // scaling="rpm" sets x-axis-name to "RPM" and then immediately
                                // x-axis-scaling to "rpm".
                                if (node.ChildNodes[j].Attributes["scaling"] != null)
                                {
                                    // The recorded axis name may come from an earlier document, so
                                    // a later document's child with the same name but no type
                                    // attribute can still update that axis's scaling, element
                                    // count or address.
                                    if (((Hashtable)maps[mapName])["x-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["x-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["x-axis-scaling"] = node.ChildNodes[j].Attributes["scaling"].Value;
                                    }
                                    if (((Hashtable)maps[mapName])["y-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["y-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["y-axis-scaling"] = node.ChildNodes[j].Attributes["scaling"].Value;
                                    }
                                }
                                // The elements count is kept as the configured string under
                                // x-axis-elements-configured or y-axis-elements-configured and is
                                // not parsed here.
                                if (node.ChildNodes[j].Attributes["elements"] != null)
                                {
                                    if (((Hashtable)maps[mapName])["x-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["x-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["x-axis-elements-configured"] = node.ChildNodes[j].Attributes["elements"].Value;
                                    }
                                    if (((Hashtable)maps[mapName])["y-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["y-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["y-axis-elements-configured"] = node.ChildNodes[j].Attributes["elements"].Value;
                                    }
                                }
                                // An axis address is stored as text under x-axis-address or
                                // y-axis-address, separate from the table's own address key.
                                if (node.ChildNodes[j].Attributes["address"] != null)
                                {
                                    if (((Hashtable)maps[mapName])["x-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["x-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["x-axis-address"] = node.ChildNodes[j].Attributes["address"].Value;
                                    }
                                    if (((Hashtable)maps[mapName])["y-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["y-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["y-axis-address"] = node.ChildNodes[j].Attributes["address"].Value;
                                    }
                                }
                                if (node.ChildNodes[j].Attributes["scaling"] != null)
                                {
                                    if (((Hashtable)maps[mapName])["x-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["x-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["x-axis-scaling"] = node.ChildNodes[j].Attributes["scaling"].Value;
                                    }
                                    if (((Hashtable)maps[mapName])["y-axis-name"] != null && node.ChildNodes[j].Attributes["name"].Value.Equals(((Hashtable)maps[mapName])["y-axis-name"].ToString()))
                                    {
                                        ((Hashtable)maps[mapName])["y-axis-scaling"] = node.ChildNodes[j].Attributes["scaling"].Value;
                                    }
                                }

                            }
                        }
                    }

                    // Pops until the copy is empty; setting doc to null ends the while loop after
                    // the last document has been merged.
                    if (tempStack.Count > 0)
                    {
                        doc = (XmlDocument)tempStack.Pop();
                    }
                    else
                    {
                        doc = null;
                    }
                    
                }

            }
        }
    }
}
