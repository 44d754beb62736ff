using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Autodesk.Revit.DB;
using SOLRONIX;

public class CustomValidator :INotifyDataErrorInfo, INotifyPropertyChanged
    {
        private string _input;
        private Element _sourceElement;
        private string _validationMessage;
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        public CustomValidator(SOLRONIX.ElementEditorFolder.ConfigurationManager.SupplementaryAttribute parameter)
        {
        }
        public Element SourceElement
        {
            get { return _sourceElement; }
            set
            {
                if (_sourceElement == value) return;
                _sourceElement = value;
                ValidateValue();
                OnPropertyChanged(nameof(SourceElement));
            }
        }

        public string Input
        {
            get { return _input; }
            set
            {
                if (_input == value) return;
                _input = value;
                ValidateValue();
                OnPropertyChanged(nameof(Input));
                OnPropertyChanged(nameof(IsTextEmpty));
            }
        }

        // Property to store validation message
        public string ValidationMessage
        {
            get { return _validationMessage; }
            private set
            {
                if (_validationMessage == value) return;
                _validationMessage = value;
                OnPropertyChanged(nameof(ValidationMessage));
            }
        }

        // Property to indicate whether there are errors
        public bool HasErrors => _errors.Count > 0;
        public bool IsTextEmpty => string.IsNullOrEmpty(Input);
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IEnumerable GetErrors(string propertyName)
        {
            return _errors.ContainsKey(propertyName) ? _errors[propertyName] : null;
        }

        private void ValidateValue()
        {
            _errors.Clear();

            if (IsTextEmpty)
            {
                ValidationMessage = null;
                OnErrorsChanged("Input");
                return;
            }

            var leftBrackets = Input.Split('[');
            var rightBrackets = Input.Split(']');
            if (leftBrackets.Length != rightBrackets.Length)
            {
                AddError("Input", "Invalid string: Unequal number of opening and closing brackets.");
            }
            // Generate validation message
            if (_errors.Count > 0)
            {
                ValidationMessage = string.Join(Environment.NewLine, _errors["Input"]);
            }
            else
            {
                if (SourceElement != null)
                {
                    ValidationMessage = ParameterHelper.GetParameterValueWithResolvedPlaceholders(
                        SourceElement, Input);
                }
                else
                {
                    ValidationMessage = Input;
                }
            }

            OnErrorsChanged("Input");
        }

        private void AddError(string propertyName, string error)
        {
            if (!_errors.TryGetValue(propertyName, out var errors))
            {
                errors = new List<string>();
                _errors[propertyName] = errors;
            }
            errors.Add(error);
        }

        protected virtual void OnErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
            OnPropertyChanged(nameof(HasErrors));
        }
    }
