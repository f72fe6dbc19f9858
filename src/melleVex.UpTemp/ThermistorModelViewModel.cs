/*
 * Presents a ThermistorModel's parameter choice for data binding: two boolean flags say which of
 * two parameter types the model holds, and two typed accessors expose that object. All properties
 * read the model's Parameters live, so switching a flag changes what every other property returns.
 * Switching notifies the dependent property names.
 */
using Prism.Mvvm;
using melleVex.UpTemp.Model.SensorConfiguration;
namespace melleVex.UpTemp.ViewModels
{
    public class ThermistorModelViewModel : BindableBase
    {
        private ThermistorModel _model;
        public ThermistorModelViewModel(ThermistorModel model)
        {
            _model = model;
        }
        public bool IsStheinhartHartParameters
        {
            get
            {
                return _model.Parameters is StheinhartHartParameters;
            }
            set
            {
                // Only true replaces Parameters, discarding entered values for a new default
                // instance; false leaves the model unchanged.
                if (value)
                {
                    _model.Parameters = new StheinhartHartParameters();
                }
                // The typed accessor and the other flag both derive from Parameters, so bindings
                // must re-read them.
                OnPropertyChanged("StheinhartHartParameters");
                OnPropertyChanged("IsR0PlusBetaParameters");
            }
        }
        public bool IsR0PlusBetaParameters
        {
            get
            {
                return _model.Parameters is R0PlusBetaParameters;
            }
            set
            {
                if (value)
                {
                    _model.Parameters = new R0PlusBetaParameters();
                }
                OnPropertyChanged("R0PlusBetaParameters");
                OnPropertyChanged("IsStheinhartHartParameters");
            }
        }
        public StheinhartHartParameters StheinhartHartParameters
        {
            get
            {
                // Returns null when Parameters holds the other type, e.g. after
                // IsR0PlusBetaParameters is set true.
                return _model.Parameters as StheinhartHartParameters;
            }
        }
        public R0PlusBetaParameters R0PlusBetaParameters
        {
            get
            {
                return _model.Parameters as R0PlusBetaParameters;
            }
        }
        public bool Editable
        {
            get
            {
                return _model.Editable;
            }
        }
    }
}
