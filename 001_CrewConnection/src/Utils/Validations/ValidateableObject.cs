using System.Collections.Generic;
using CrewConnection.ViewModels.Base;

namespace CrewConnection.Utils.Validations
{
    /// <summary>A bindable value with the errors found by its last validation.</summary>
    public class ValidateableObject<T> : BindableBase
    {
        T value;
        public T Value
        {
            get => value;
            set => SetProperty(ref this.value, value);
        }

        List<string> errors = new List<string>();
        public List<string> Errors
        {
            get => errors;
            set => SetProperty(ref errors, value);
        }

        /// <summary>A value is required: null or blank text is an error.</summary>
        public bool Validate()
        {
            var found = new List<string>();
            if (value == null || (value is string text && string.IsNullOrWhiteSpace(text)))
                found.Add("A value is required");
            Errors = found;
            return found.Count == 0;
        }
    }
}
