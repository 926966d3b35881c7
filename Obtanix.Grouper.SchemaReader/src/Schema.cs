using Newtonsoft.Json;

namespace Obtanix.Grouper.SchemaReader
{
    public class Schema
    {
        public string Name { get; set; }

        /// <summary>
        /// Keyed by algorithm name; a second mode with a name already present makes Add throw, so
        /// names must be unique within a file.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, AlgorithmSchema> Algorithms { get; set; }

        public Schema()
        {
            Algorithms = new System.Collections.Generic.Dictionary<string, AlgorithmSchema>();
        }

        /// <summary>
        /// The text is read without a target type, so the dynamic overload receives a JSON object
        /// tree.
        /// </summary>
        public static Schema Parse(string jsonString)
        {
            // Parse the JSON into a JObject
            dynamic js = JsonConvert.DeserializeObject(jsonString);

            // Parse the JObject into the Schema object
            return Parse(js);
        }

        /// <summary>
        /// Returns null for any format other than the three recognised ones; callers must check for
        /// null.
        /// </summary>
        public static Schema Parse(dynamic js)
        {
            // If the file is not a recognised schema format, don't create a schema
            if (js.SchemaHeader.Format != "SpellEpisode" && js.SchemaHeader.Format != "SpellTariffEpisode" && js.SchemaHeader.Format != "SpellEpisodeValidation")
                return null;

            // Parse the JObject into the Schema object
            Schema s = new Schema();

            // Loop around the modes of calculation in the Grouper         
            foreach (dynamic mode in js.SpellEpisode.Modes)
            {
                // Create the mode schema depending on the type
                AlgorithmSchema objSchema = null;
                // The format is re-read per mode but never changes within one call, so every mode
                // gets the same schema subtype; .Value is needed because SchemaHeader.Format is a
                // JSON token, not a string.
                switch (js.SchemaHeader.Format.Value as string)
                {
                    case "SpellEpisode":
                        objSchema = new AlgorithmSchema();
                        break;
                    case "SpellTariffEpisode":
                        objSchema = new TariffAlgorithmSchema();
                        break;
                    case "SpellEpisodeValidation":
                        objSchema = new ValidationAlgorithmSchema();
                        break;
                }

                // Parse the Schema
                objSchema.Parse(mode);

                // Add them to the schema if created
                if (objSchema != null)
                    s.Algorithms.Add(objSchema.Name, objSchema);
            }

            return s;
        }
    }
}
