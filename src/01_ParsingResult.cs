/*
 * Represents the outcome of checking one element: a severity, the element it concerns and a
 * message. GetWorstResult reduces a list of these outcomes to the single highest severity.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using static SOLRONIX.PCF_Builder;

namespace SOLRONIX
{
    public class ParsingResult
    {
        public string Message { get; set; }
        public ParsingErrorType Type { get; set; }

        public Element Element { get; set; }

        public ParsingResult(ParsingErrorType type, Element element, string message)
        {
            Message = message;
            Type = type;
            Element = element;
        }

        /// <summary>
        /// Stops at the first Error, so later entries are never looked at. An empty list returns
        /// Okay, and [Okay, Warning, Okay] returns Warning.
        /// </summary>
        public static ParsingErrorType GetWorstResult(List<ParsingResult> results)
        {
            ParsingErrorType result = ParsingErrorType.Okay;

            foreach (var element in results)
            {
                if (element.Type == ParsingErrorType.Error)
                    return ParsingErrorType.Error;
                else if (element.Type == ParsingErrorType.Warning)
                    result = ParsingErrorType.Warning;
            }

            return result;
        }
    }
}
