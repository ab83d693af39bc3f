/*
 * Holds a single float property that notifies listeners when it changes.
 */
using Pseudorandom.Common;

namespace Pseudorandom.Common
{
    public class SimpleManager : BaseManager
    {
        private float _niceValue;
        
        public float NiceValue
        {
            get => _niceValue; 
            set
            {
                // Equal assignments raise nothing, but NaN never equals itself, so it notifies
                // every time.
                if (_niceValue != value)
                {
                    _niceValue = value;
                    OnPropertyChanged(nameof(NiceValue));
                }
            }
        }
    }
}
