/*
 * Defines Verbindungselement and its two kinds, Flanged and Clamped, each carrying a fixed list of
 * supplementary attributes grouped by component type. The user inputs in those attributes feed
 * both a text serialisation and PCF output. ToString writes the type name followed by the
 * filled-in attributes. VerbindungsElementHelper.GetVerbindungselement reverses that: it creates
 * the named subclass and passes the rest of the text to LoadFromSerializedAttributes. BuildPCF
 * emits one block per component at a Revit connector. ReadVerbindungsElementMaterials gives each
 * distinct ITEM-DESCRIPTION an item code in the shared PCF_Builder.MaterialInformations map, so
 * identical descriptions across elements share one code.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using static SOLRONIX.ElementEditorFolder.ConfigurationManager;

namespace SOLRONIX.ElementEditorFolder
{
    /// <summary>
    /// Subclasses fill SupplementaryAttributes in their constructors, and the list order sets the
    /// output order. Name plus ComponentType must be unique, because loading only ever reaches the
    /// first match.
    /// </summary>
    public abstract class Verbindungselement
    {
        // Beispiel: Flansch für Rohr
        // Typ des gebrauchten Skeys auwählen -> Clamped, Flanged
        public ObservableCollection<ConfigurationManager.SupplementaryAttribute> SupplementaryAttributes { get; set; } = [];

        public abstract StringBuilder BuildPCF(Connector origin);

        /// <summary>
        /// Produces 'TypeName^' followed by 'ComponentType|Name°Input°' for each attribute with a
        /// non-empty input. A Flanged element with only BOLT-DIA set to 16 gives
        /// 'Flanged^BOLT|BOLT-DIA°16°'. Degree signs are stripped from names and inputs, and '^'
        /// from the type name, because those characters separate the fields when the text is parsed
        /// back. Attributes with empty inputs are left out, so loading leaves them as the new
        /// instance created them.
        /// </summary>
        public override string ToString()
        {
            // Baue einen String für die Serialisierung
            StringBuilder stringbuilder = new StringBuilder(this.GetType().Name.Replace("^", "") + "^"); // Typ des Verbindungselements

            foreach (var attribute in SupplementaryAttributes.Where(a => !string.IsNullOrEmpty(a?.Validator?.Input)))
            {
                stringbuilder.Append($"{attribute.ComponentType}|{attribute.Name.Replace("°", "")}°{attribute.Validator.Input.Replace("°", "")}°");
            }
            return stringbuilder.ToString();
        }

        /// <summary>
        /// Expects the text after '^', made of alternating key and value entries. Splitting
        /// 'BOLT|BOLT-DIA°16°GASKET|WEIGHT°2.5°' with empty entries removed gives four parts, read
        /// as pairs at indices 0 and 2.
        /// </summary>
        public void LoadFromSerializedAttributes(string serializedAttributes)
        {
            string[] parts = serializedAttributes.Split(["°"], StringSplitOptions.RemoveEmptyEntries);
            int index = 0;
            // Because the loop steps by two and stops before the last part, a trailing key without
            // a value is ignored. An empty string sets nothing.
            while (index < parts.Length - 1)
            {
                string current = parts[index];
                string next = parts[index + 1];

                string[] currentData = current.Split('|');
                // A key without exactly one '|' is logged and its pair is skipped. The index still
                // advances by two, so the following pairs keep their alignment.
                if (currentData.Length != 2)
                {
                    Logger.Write($"Ungültiges Attribut-Format: '{current}'", LogLevel.Error);
                }
                else
                {
                    string componentType = currentData[0];
                    string name = currentData[1];

                    // Both fields are needed, because Flanged and Clamped each hold
                    // ITEM-DESCRIPTION, REVISION and WEIGHT under two component types.
                    var supplementaryAttribute = SupplementaryAttributes
                        .FirstOrDefault(a => a.Name == name && a.ComponentType == componentType);

                    if (supplementaryAttribute != null)
                    {
                        supplementaryAttribute.Validator.Input = next;
                    }
                    else
                    {
                        Logger.Write($"Attribut '{name}' mit ComponentType '{componentType}' nicht gefunden in '{GetType().Name}'.", LogLevel.Error);
                    }
                }

                index += 2;
            }
        }

        /// <summary>
        /// Appends ITEM-CODE and DESCRIPTION lines taken from this component type's
        /// ITEM-DESCRIPTION input, which is why the BuildPCF loops skip that attribute. Without a
        /// description nothing is appended, and the block goes out without these lines.
        /// </summary>
        public void ReadVerbindungsElementMaterials(StringBuilder stringBuilder, string ComponentType)
        {
            var longDescription = this.SupplementaryAttributes.Where(supplementaryAttribute => supplementaryAttribute.Name == "ITEM-DESCRIPTION" && supplementaryAttribute.ComponentType == ComponentType).FirstOrDefault()?.Validator.Input;
            if (string.IsNullOrEmpty(longDescription))
            {
                Logger.Write("VerbindungsElement besitzt keine LongDescription und wird daher nicht ausgegeben.", LogLevel.Info);
                return;
            }
            // Reuses the key of the first entry whose value equals the description, so the same
            // description in several elements maps to one code.
            string itemCode = PCF_Builder.MaterialInformations.ContainsValue(longDescription) ? PCF_Builder.MaterialInformations.FirstOrDefault(materialInformation => materialInformation.Value == longDescription).Key : null;

            if (itemCode == null) // existiert nicht
            {
                // A new code is the entry count plus one, as text: with two entries stored, the
                // next new description gets '3'.
                itemCode = (PCF_Builder.MaterialInformations.Count + 1).ToString();
                PCF_Builder.MaterialInformations.Add(itemCode, longDescription);
            }
            stringBuilder.AppendLine($"    ITEM-CODE {itemCode}");
            stringBuilder.AppendLine($"    DESCRIPTION {longDescription}");
        }

    }

    public class Flanged : Verbindungselement
    {
        /// <summary>
        /// Registers twelve BOLT attributes and six GASKET attributes, in the order that BuildPCF
        /// and ToString write them.
        /// </summary>
        public Flanged() : base()
        {
            // Schrauben bzw. BOLT
            SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-DIA", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-ITEM-CODE", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-QUANTITY", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("BOLT-LENGTH", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("REVISION", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE1", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE2", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE3", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE4", null, "BOLT"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE5", null, "BOLT"));
            // Dichtung bzw. Gasket
            SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-CLASS", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-RATING", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("REVISION", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("STATUS", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "GASKET"));

            Logger.Write("Verbindungselement 'Flanged' wurde erstellt.", LogLevel.Info);
        }

        // Überschreibt die Methode von der Basisklasse
        public override StringBuilder BuildPCF(Connector connector)
        {
            // The BOLT header and its CO_ORDS point at the connector origin are always written,
            // even when no BOLT input is filled. Each filled BOLT attribute other than
            // ITEM-DESCRIPTION follows as an indented 'NAME value' line, then the item code and
            // description.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("BOLT");
            stringBuilder.AppendLine(PCF_Builder.FormatPoint(connector.Origin, PCF_Builder.PointType.CO_ORDS));
            foreach (var supplementaryAttribute in SupplementaryAttributes.Where(attribute => attribute.ComponentType == "BOLT"))
            {
                if (supplementaryAttribute == null || string.IsNullOrEmpty(supplementaryAttribute.Validator.Input))
                {
                    continue;
                }
                if (supplementaryAttribute.Name == "ITEM-DESCRIPTION")
                {
                    continue; // Überspringen, wird in ReadVerbindungsElementMaterials ausgegeben
                }
                stringBuilder.AppendLine($"    {supplementaryAttribute.Name} {supplementaryAttribute.Validator.Input}");
            }
            ReadVerbindungsElementMaterials(stringBuilder, "BOLT");

            // This loop only acts at the GASKET ITEM-DESCRIPTION entry: a filled gasket
            // description is what triggers the GASKET block. Flanged holds one such entry, so the
            // block appears at most once. Other gasket inputs without a description produce no
            // output.
            foreach (var supplementaryAttribute in SupplementaryAttributes.Where(attribute => attribute.ComponentType == "GASKET"))
            {
                if (supplementaryAttribute == null || string.IsNullOrEmpty(supplementaryAttribute.Validator.Input))
                {
                    continue;
                }

                if (supplementaryAttribute.Name == "ITEM-DESCRIPTION" && !string.IsNullOrEmpty(supplementaryAttribute.Validator.Input))
                {
                    stringBuilder.AppendLine("GASKET");
                    // Both END_POINT lines use the same origin and connector radius, so the gasket
                    // gets two identical end points.
                    stringBuilder.AppendLine(PCF_Builder.FormatPoint(connector.Origin, PCF_Builder.PointType.END_POINT, connector.Radius));

                    stringBuilder.AppendLine(PCF_Builder.FormatPoint(connector.Origin, PCF_Builder.PointType.END_POINT, connector.Radius));

                    // Hier alle Parameter der Dichtung ausgeben
                    foreach (var attr in SupplementaryAttributes.Where(attribute => attribute.ComponentType == "GASKET"))
                    {
                        if (attr == null || string.IsNullOrEmpty(attr.Validator.Input))
                        {
                            continue;
                        }
                        if (attr.Name == "ITEM-DESCRIPTION")
                        {
                            continue; // Überspringen, wird in ReadVerbindungsElementMaterials ausgegeben
                        }
                        stringBuilder.AppendLine($"    {attr.Name} {attr.Validator.Input}");
                    }
                    ReadVerbindungsElementMaterials(stringBuilder, "GASKET");
                }
            }

            Logger.Write("PCF für Verbindungselement 'Flanged' wurde erstellt.", LogLevel.Info);
            return stringBuilder;
        }
    }

    public class Clamped : Verbindungselement
    {
        /// <summary>
        /// Registers nine CLAMP attributes and six GASKET attributes, in the order they are written
        /// out.
        /// </summary>
        public Clamped() : base()
        {
            SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("REVISION", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("STATUS", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE1", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE2", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE3", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE4", null, "CLAMP"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("COMPONENT-ATTRIBUTE5", null, "CLAMP"));

            SupplementaryAttributes.Add(new SupplementaryAttribute("ITEM-DESCRIPTION", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-CLASS", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("GASKET-RATING", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("REVISION", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("STATUS", null, "GASKET"));
            SupplementaryAttributes.Add(new SupplementaryAttribute("WEIGHT", null, "GASKET"));

            Logger.Write("Verbindungselement 'Clamped' wurde erstellt.", LogLevel.Info);
        }

        public override StringBuilder BuildPCF(Connector connector)
        {
            StringBuilder stringBuilder = new StringBuilder();

            // Unlike in Flanged, the GASKET block is written unconditionally. Its header and two
            // identical END_POINT lines appear even when no gasket input or description is filled.
            stringBuilder.AppendLine("GASKET");
            stringBuilder.AppendLine(PCF_Builder.FormatPoint(connector.Origin, PCF_Builder.PointType.END_POINT, connector.Radius));
            stringBuilder.AppendLine(PCF_Builder.FormatPoint(connector.Origin, PCF_Builder.PointType.END_POINT, connector.Radius));

            // GASKET-Attribute aus diesem Element
            foreach (var supplementaryAttribute in SupplementaryAttributes.Where(attribute => attribute.ComponentType == "GASKET"))
            {
                if (supplementaryAttribute == null || string.IsNullOrEmpty(supplementaryAttribute.Validator.Input))
                {
                    continue;
                }
                if (supplementaryAttribute.Name == "ITEM-DESCRIPTION")
                {
                    continue; // Überspringen, wird in ReadVerbindungsElementMaterials ausgegeben
                }
                stringBuilder.AppendLine($"    {supplementaryAttribute.Name} {supplementaryAttribute.Validator.Input}");
            }
            // Meterials aus diesem Element
            ReadVerbindungsElementMaterials(stringBuilder, "GASKET");

            stringBuilder.AppendLine("CLAMP");
            // The CLAMP block gets a single END_POINT line at the origin with radius 0, then a
            // fixed SKEY CLMP line before its filled attributes.
            stringBuilder.AppendLine(PCF_Builder.FormatPoint(connector.Origin, PCF_Builder.PointType.END_POINT, 0));
            stringBuilder.AppendLine("    SKEY CLMP ");
            // Hier alle CLAMP-Attribute ausgeben
            foreach (var attr in SupplementaryAttributes.Where(attribute => attribute.ComponentType == "CLAMP"))
            {
                if (attr == null || string.IsNullOrEmpty(attr.Validator.Input))
                {
                    continue;
                }
                if (attr.Name == "ITEM-DESCRIPTION")
                {
                    continue; // Überspringen, wird in ReadVerbindungsElementMaterials ausgegeben
                }
                stringBuilder.AppendLine($"    {attr.Name} {attr.Validator.Input}");
            }
            // Meterials aus diesem Element
            ReadVerbindungsElementMaterials(stringBuilder, "CLAMP");

            Logger.Write("PCF für Verbindungselement 'Clamped' wurde erstellt.", LogLevel.Info);
            return stringBuilder;
        }
    }

    public static class VerbindungsElementHelper
    {
        /// <summary>
        /// Returns null when the text has no '^' or when the type name is neither 'Flanged' nor
        /// 'Clamped', so callers must check the result. These names match what ToString writes via
        /// GetType().Name. 'Flanged^' yields a Flanged with untouched attributes, since the empty
        /// remainder loads nothing.
        /// </summary>
        public static Verbindungselement GetVerbindungselement(string parameterText)
        {
            string[] data = parameterText.Split('^', 2); // nur am ersten '^': der Typname trägt keins, die Eingaben dürfen es enthalten
            if (data.Length != 2)
            {
                Logger.Write("Verbindungselement konnte nicht erstellt werden. ParameterText: " + parameterText, LogLevel.Error);
                return null;
            }

            // The new instance supplies the full attribute list; loading then fills inputs only
            // for pairs that match an entry in it.
            Verbindungselement vElement = data[0] switch
            {
                "Flanged" => new Flanged(),
                "Clamped" => new Clamped(),
                _ => null
            };
            if (vElement == null)
            {
                Logger.Write("Verbindungselement '" + data[0] + "' konnte nicht erstellt werden. ParameterText: " + parameterText, LogLevel.Error);
                return null;
            }
            vElement.LoadFromSerializedAttributes(data[1]);
            return vElement;
        }
    }
}
