using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace AvForm
{
    /// <summary>
    /// Une saisie de date (jour) : Date ; DateMin, une autre saisie de date dont la date est le minimum de celle-ci (une
    /// période « du … au … ») ; DataChanged est levé quand la date change.
    /// </summary>
    public class AvDate : UserControl
    {
        readonly DateTimePicker _Choix = new DateTimePicker();
        AvDate _DateMin;
        bool _Ajustement;

        public event EventHandler DataChanged;

        public AvDate()
        {
            _Choix.Format = DateTimePickerFormat.Short;
            _Choix.Dock = DockStyle.Fill;
            _Choix.Value = DateTime.Today;
            _Choix.ValueChanged += (s, e) => Changer();
            Controls.Add(_Choix);
            Height = _Choix.PreferredHeight;
        }

        /// <summary>La date choisie (sans heure).</summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DateTime Date
        {
            get { return _Choix.Value.Date; }
            set { _Choix.Value = Borner(value.Date); }
        }

        /// <summary>La saisie dont la date est le minimum de celle-ci (null : pas de minimum).</summary>
        [DefaultValue(null)]
        public AvDate DateMin
        {
            get { return _DateMin; }
            set
            {
                if (_DateMin != null) _DateMin.DataChanged -= DateMin_DataChanged;
                _DateMin = value == this ? null : value;
                if (_DateMin != null)
                {
                    _DateMin.DataChanged += DateMin_DataChanged;
                    Date = Date;
                }
            }
        }

        void DateMin_DataChanged(object sender, EventArgs e)
        {
            if (Date < _DateMin.Date) Date = _DateMin.Date;
        }

        DateTime Borner(DateTime date)
        {
            if (_DateMin != null && date < _DateMin.Date) date = _DateMin.Date;
            if (date < _Choix.MinDate) date = _Choix.MinDate;
            if (date > _Choix.MaxDate) date = _Choix.MaxDate;
            return date;
        }

        void Changer()
        {
            if (_Ajustement) return;
            DateTime borne = Borner(_Choix.Value.Date);
            if (borne != _Choix.Value.Date)
            {
                _Ajustement = true;
                try { _Choix.Value = borne; }
                finally { _Ajustement = false; }
            }
            if (DataChanged != null) DataChanged(this, EventArgs.Empty);
        }
    }
}
