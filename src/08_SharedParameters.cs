using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SOLRONIX
{
    public static class SharedParameterManager
    {
        public static void CheckAndUpdateParameters(Document doc)
        {
            if (doc == null) return;

            // 1. Parameter-Liste aus ConfigManager sicher holen
            if (ConfigManager.SharedParams == null || ConfigManager.SharedParams.Parameters == null || !ConfigManager.SharedParams.Parameters.Any())
            {
                Logger.Write($"ConfigManager.SharedParams oder die Parameterliste ist null oder leer. Überprüfung wird abgebrochen.", LogLevel.Error);
                return;
            }

            var missingParams = new List<SharedParameterDefinition>();

            // 1. Fehlende Parameter hinzufügen
            foreach (var spDef in ConfigManager.SharedParams.Parameters)
            {
                if (ParameterHelper.GetSharedParameterElementFromGuid(doc, spDef.Guid) == null)
                {
                    missingParams.Add(spDef);
                }
            }

            if (missingParams.Any())
                AddMissingParameters(doc, missingParams);

            // 2. Existierende Parameter prüfen und korrigieren
            using (Transaction t = new Transaction(doc, "SOLRONIX - Update Parameters"))
            {
                t.Start();
                foreach (var spDef in ConfigManager.SharedParams.Parameters.Except(missingParams))
                {
                    CheckAndFixParameter(doc, spDef);
                }
                t.Commit();
            }
        }

        private static void AddMissingParameters(Document doc, List<SharedParameterDefinition> missingParameters)
        {
            string tempSPFilePath = WriteTempSharedParameterFile(missingParameters);

            if (string.IsNullOrEmpty(tempSPFilePath) || !File.Exists(tempSPFilePath))
            {
                Logger.Write($"Could not find shared parameter file at: {tempSPFilePath}", LogLevel.Error);
                return;
            }

            Autodesk.Revit.ApplicationServices.Application app = doc.Application;

            string priorSPFilePath = app.SharedParametersFilename;
            app.SharedParametersFilename = tempSPFilePath;
            try
            {
                DefinitionFile spFile = app.OpenSharedParameterFile();
                if (spFile == null) return;

                DefinitionGroup group = spFile.Groups.get_Item("ISO_PARAMETERS");
                if (group == null) return;

                using (Transaction t = new Transaction(doc, "SOLRONIX - Add Missing Parameters"))
                {
                    t.Start();

                    BindingMap map = doc.ParameterBindings;
                    int count = 0;

                    foreach (var spDef in missingParameters)
                    {
                        ExternalDefinition def = group.Definitions.OfType<ExternalDefinition>()
                                                    .FirstOrDefault(d => d.Name == spDef.Name);
                        if (def != null)
                        {
                            CategorySet catSet = GetCategorySet(doc, spDef.BuiltInCategoryIds);

                            Binding binding = spDef.IsTypeParameter
                                            ? (Binding)app.Create.NewTypeBinding(catSet)
                                            : app.Create.NewInstanceBinding(catSet);

                            if (binding != null && map.Insert(def, binding, ParameterApiCompat.GetTargetGroup(spDef)))
                            {
                                count++;
                            }
                        }
                    }

                    var NumText = (missingParameters.Count() == count) ? LogLevel.Info : LogLevel.Warning; ;

                    Logger.Write($"{count}/{missingParameters.Count()} fehldende Parameter hinzugefügt", NumText);
                    t.Commit();
                }
            }
            finally
            {
                // auch bei Abbruch oder Fehler: Einstellung zurück, temporäre Datei weg
                app.SharedParametersFilename = priorSPFilePath;
                FileManager.Instance.DeleteFile(tempSPFilePath);
            }
        }

        private static void CheckAndFixParameter(Document doc, SharedParameterDefinition spDef)
        {
            SharedParameterElement sharedParamElem = ParameterHelper.GetSharedParameterElementFromGuid(doc, spDef.Guid);
            if (sharedParamElem == null)
            {
                AddMissingParameters(doc, new List<SharedParameterDefinition> { spDef });
                return;
            }

            Definition definition = sharedParamElem.GetDefinition();
            BindingMap map = doc.ParameterBindings;
            ElementBinding binding = map[definition] as ElementBinding;

            UpdateParameterType(doc, spDef, definition, map, binding);
            UpdateParameterCategories(doc, spDef, definition, map, binding);
            UpdateParameterGroup(doc, spDef, definition, map, binding);
        }

        private static void UpdateParameterType(Document doc, SharedParameterDefinition spDef, Definition definition, BindingMap map, ElementBinding binding)
        {
            if (binding == null) return;

            if (binding is InstanceBinding && spDef.IsTypeParameter)
            {
                TypeBinding newBinding = doc.Application.Create.NewTypeBinding(binding.Categories);
                map.ReInsert(definition, newBinding);
                Logger.Write($"Changed parameter {spDef.Name} from instance to type", LogLevel.Info);
            }
            else if (binding is TypeBinding && !spDef.IsTypeParameter)
            {
                InstanceBinding newBinding = doc.Application.Create.NewInstanceBinding(binding.Categories);
                map.ReInsert(definition, newBinding);
                Logger.Write($"Changed parameter {spDef.Name} from type to instance", LogLevel.Info);
            }
        }

        private static void UpdateParameterCategories(Document doc, SharedParameterDefinition spDef, Definition definition, BindingMap map, ElementBinding binding)
        {
            if (binding == null) return;

            CategorySet requiredCategories = GetCategorySet(doc, spDef.BuiltInCategoryIds);

            if (!CategoriesMatch(binding.Categories, requiredCategories))
            {
                var newBinding = spDef.IsTypeParameter
                    ? (Binding)doc.Application.Create.NewTypeBinding(requiredCategories)
                    : doc.Application.Create.NewInstanceBinding(requiredCategories);

                map.ReInsert(definition, newBinding);
                Logger.Write($"Updated categories for parameter {spDef.Name}", LogLevel.Info);
            }
        }

        private static bool CategoriesMatch(CategorySet existingCategories, CategorySet requiredCategories)
        {
            var existingIds = existingCategories.Cast<Category>().Select(c => VersionSaveRevitHelper.GetElementId(c)).ToHashSet();
            var requiredIds = requiredCategories.Cast<Category>().Select(c => VersionSaveRevitHelper.GetElementId(c)).ToHashSet();

            return existingIds.SetEquals(requiredIds);
        }

        private static void UpdateParameterGroup(Document doc, SharedParameterDefinition spDef, Definition definition, BindingMap map, ElementBinding binding)
        {
            if (binding == null || definition == null) return;

            ForgeTypeId targetGroup = ParameterApiCompat.GetTargetGroup(spDef);
            ForgeTypeId currentGroup = ParameterApiCompat.GetCurrentGroup(definition);

            if (!object.Equals(currentGroup, targetGroup))
            {
                map.ReInsert(definition, map[definition], targetGroup);
                Logger.Write($"Updated group for parameter {spDef.Name}", LogLevel.Info);
            }
        }

        private static CategorySet GetCategorySet(Document doc, List<int> categoryIds)
        {
            CategorySet categorySet = new CategorySet();
            foreach (var catId in categoryIds)
            {
                Category category = doc.Settings.Categories.get_Item((BuiltInCategory)catId);
                if (category != null)
                {
                    categorySet.Insert(category);
                }
            }
            return categorySet;
        }

        private static string WriteTempSharedParameterFile(List<SharedParameterDefinition> missingParameterNames)
        {
            var content = new StringBuilder();

            content.AppendLine("# This is a Revit shared parameter file.");
            content.AppendLine($"# Do not edit manually.");
            content.AppendLine($"*META\tVERSION\tMINVERSION");
            content.AppendLine($"META\t2\t1");
            content.AppendLine($"*GROUP\tID\tNAME");
            content.AppendLine($"GROUP\t1\tISO_PARAMETERS");
            content.AppendLine($"*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE");

            foreach (var spDefinition in missingParameterNames)
            {
                content.AppendLine($"PARAM\t{spDefinition.Guid}\t{spDefinition.Name}\t{spDefinition.Datatype}\t\t1\t{(spDefinition.Visible ? 1 : 0)}\t{spDefinition.Description}\t{(spDefinition.Usermodifiable ? 1 : 0)}\t{(spDefinition.Hidewhennovalue ? 1 : 0)}");
            }

            var tempSPFilePath = Path.Combine(FileManager.Instance.TempFolder, "R2PtmpSPfile.txt");

            return FileManager.Instance.WriteFile(tempSPFilePath, content.ToString(), true) ? tempSPFilePath : string.Empty;
        }

        public static void DeleteSharedParameters(Document doc)
        {
            bool isTransactionMissing = !ParameterHelper.IsTransactionActive(doc);

            try
            {
                using (Transaction t = isTransactionMissing ? new Transaction(doc, "Set Element Values") : null)
                {
                    if (isTransactionMissing) t.Start();

                    bool hasModifiedParameters = false;
                    foreach (var param in ConfigManager.SharedParams.Parameters)
                    {
                        SharedParameterElement spElem = ParameterHelper.GetSharedParameterElementFromGuid(doc, param.Guid);
                        if (spElem != null)
                        {
                            doc.Delete(spElem.Id);
                            hasModifiedParameters = true;
                        }
                    }

                    if (isTransactionMissing && hasModifiedParameters) t.Commit();
                    else if (isTransactionMissing && !hasModifiedParameters) t.RollBack();
                }
            }
            catch (Exception ex) { Logger.Write(ex, LogLevel.Error); }
        }
    }
}
