/*
 * Links one required data type to a column index of an import file, and notifies bindings when the
 * index changes.
 */
using Prism.Mvvm;
using System;

namespace Cyviria.MostraLog.Model
{
    internal sealed class ExternalDataAssignment : BindableBase
    {
        /// <summary>
        /// -1 until a column is chosen.
        /// </summary>
        private Int32 fieldIndex = -1;

        public ExternalDataAssignment(RequiredDataType property)
        {
            this.Property = property;
        }

        public RequiredDataType Property { get; private set; }

        public Int32 FieldIndex
        {
            get { return this.fieldIndex; }
            set { this.SetProperty(ref this.fieldIndex, value); }
        }
    }
}
