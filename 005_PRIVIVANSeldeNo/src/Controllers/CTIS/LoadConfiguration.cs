/*
 * Builds an in-memory map of load and terrain configurations from an XML document, all inside the
 * constructor. Each "config" child of the root element becomes a Configuration keyed by its
 * integer id attribute. That Configuration carries its description attribute plus the terrain and
 * load entries found under its "terrains" and "loads" children. A config that fails to parse is
 * logged and skipped, so the dictionary holds only configs that were read completely.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using PRIVIVAN.AlbeRix.Logging;
using static PRIVIVAN.AlbeRix.Logging.Log;

namespace PRIVIVAN.SeldeNo.Controllers.CTIS
{
    public class LoadConfiguration
    {
        public class Terrain
        {
            public int Id { get; set; }
            public string Description { get; set; }
        }

        public class Load
        {
            public int Id { get; set; }
            public string Description { get; set; }
        }

        public class Configuration
        {
            public int Id { get; set; }
            public string Description { get; set; }
            public IList<Terrain> Terrains { get; } 
            public IList<Load> Loads { get; } 

            public Configuration()
            {
                Terrains = new List<Terrain>();
                Loads = new List<Load>();
            }
        }

        /// <summary>
        /// Filled once by the constructor; the setter is private, but callers can still add or
        /// remove entries through the dictionary itself.
        /// </summary>
        public IDictionary<int, Configuration> Configurations { get;  private set; }

        public LoadConfiguration(XDocument xml)
        {
            Configurations = new Dictionary<int, Configuration>();

            // xml.Elements() yields the root element, so this walks the root's direct children;
            // children with any name other than "config" are ignored.
            foreach (var element in xml.Elements().Elements())
            {
                if (element.Name == "config")
                {
                    // Any failure in here abandons only this config and drops the partly built
                    // object. Failures include a missing id or description attribute (Attribute
                    // returns null, so .Value throws), a non-numeric id, or a duplicate id
                    // rejected by Dictionary.Add.
                    try
                    {
                        var config = new Configuration();

                        config.Id = Convert.ToInt32(element.Attribute("id").Value);
                        config.Description = element.Attribute("description").Value.ToString();

                        foreach (var terrain in element.Elements("terrains").Elements())
                        {
                            var t = new Terrain();

                            t.Id = Convert.ToInt32(terrain.Attribute("id").Value);
                            // The entry's text content, not an attribute, becomes its description;
                            // e.g. <terrain id="2">Highway</terrain> gives Id 2 and Description
                            // "Highway".
                            t.Description = terrain.Value.ToString();

                            config.Terrains.Add(t);
                        }

                        foreach (var load in element.Elements("loads").Elements())
                        {
                            var l = new Load();

                            l.Id = Convert.ToInt32(load.Attribute("id").Value);
                            l.Description = load.Value.ToString();

                            config.Loads.Add(l);
                        }

                        Configurations.Add(config.Id, config);
                    }
                    catch (Exception exp)
                    {
                        AppLog.ErrorException("Failed to read load/terrain configuration item." + element.Name, exp);
                    }
                }
            }
        }
    }
}
