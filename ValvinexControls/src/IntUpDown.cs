/*
 * Holds an integer val kept within min..max and shown as the box's Text. The up and down buttons
 * step val by one and raise OnValueChanged. Reading Value while the user is editing first runs
 * ValidateEditText, which takes typed text that parses and is in range, and otherwise restores the
 * text to val.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace Valvinex.Controls
{
    public class IntUpDown : System.Windows.Forms.DomainUpDown
    {
        #region Members
        /// <summary>
        /// Public bounds checked by the Value setter; changing them does not recheck the current
        /// val.
        /// </summary>
        public int max = Int32.MaxValue;
        public int min = Int32.MinValue;
        private int val;
        #endregion

        #region Properties
        public int Value
        {
            get {
                if (UserEdit)
                    ValidateEditText();
                return val;
            }
            set {
                // Out-of-range values are silently ignored, leaving val and Text as they were;
                // this setter never raises OnValueChanged itself.
                if (value<=max && value>=min)
                {
                    val = value;
                    this.Text = val.ToString();
                }
            }
        }
        #endregion

        #region Events
        private EventHandler valueChangedHandler;
        public event System.EventHandler OnValueChanged { [MethodImplAttribute(MethodImplOptions.Synchronized)] add { valueChangedHandler += value; } [MethodImplAttribute(MethodImplOptions.Synchronized)] remove { valueChangedHandler -= value; } }
        #endregion

        public IntUpDown()
        {}

        public override void DownButton()
        { 
            // Reading Value first validates any typed text, so the step starts from what the user
            // typed.
            if (Value>min)
            {
                Value  = val - 1;
                if (this.valueChangedHandler!=null)
                {
                    this.valueChangedHandler( this, null );
                }
            }
        }

        public override void UpButton()
        {
            if (Value<max)
            {
                Value = val+1;
                if (this.valueChangedHandler!=null)
                {
                    this.valueChangedHandler( this, null );
                }
            }
        }

        /// <summary>
        /// Takes typed text as the value when it is a number in range, firing OnValueChanged if
        /// the value moves; other text is replaced by the value.
        /// </summary>
        protected override void ValidateEditText()
        {
            // Saving val means the event fires only when the text really changed it; e.g. with max
            // 10, typing 7 over 5 fires it, while typing 20 just restores 5.
            int typed, old = val;
            if (Int32.TryParse(this.Text, out typed) && typed != val)
                Value = typed;
            if (this.Text != val.ToString())
                this.Text = val.ToString();
            if (val != old && this.valueChangedHandler!=null)
            {
                this.valueChangedHandler( this, null );
            }
        }
    }
}
