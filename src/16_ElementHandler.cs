/*
 * Runs a queued element-value write inside Revit's API context. Callers store values and target
 * elements with SetElementValuesAndElements, optionally choose a command with SetCommand, then
 * raise the external event that makes Revit call Execute. Stored state persists between runs, so a
 * later raise writes the last stored values again.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace SOLRONIX
{
    public class ElementHandler : IExternalEventHandler
    {
        public enum Command
        {
            WriteElementValues
        }

        /// <summary>
        /// Defaults to 0, which is WriteElementValues, so calling SetCommand is optional for that
        /// command.
        /// </summary>
        private Command _currenCommand = 0;

        private Dictionary<string, string> _elementValues;
        private List<Element> _elements;


        public void SetCommand(Command command)
        {
            _currenCommand = command;
        }

        public void Execute(UIApplication app)
        {
            var doc = app.ActiveUIDocument.Document;
            var uiDoc = app.ActiveUIDocument;
            var view = doc.ActiveView;

            // Exceptions are logged and swallowed, so Execute always returns normally to Revit.
            try
            {
                switch (_currenCommand)
                {
                    case Command.WriteElementValues:
                        // Skips the write when no values or elements have been stored yet.
                        if (_elementValues != null && _elements != null)
                            ParameterHelper.WriteElementValuesToElements(_elementValues, _elements);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex, LogLevel.Error);
            }
        }

        public string GetName()
        {
            return "Element Event Handler";
        }

        // Methode, um Parameter und Elemente zu setzen
        public void SetElementValuesAndElements(Dictionary<string, string> elementValues, List<Element> elements)
        {
            // Keeps the caller's dictionary and list by reference, so changes made to them before
            // Execute runs are what get written.
            _elementValues = elementValues;
            _elements = elements;
        }

        public void SetElementValuesAndElements(Dictionary<string, string> elementValues, Element element)
        {
            _elementValues = elementValues;
            // Wraps the single element in a new list so Execute handles both overloads alike.
            _elements = new List<Element> { element };
        }
    }
}
