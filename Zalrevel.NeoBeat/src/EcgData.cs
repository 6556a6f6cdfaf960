/*
 * Holds one ECG sample; DifferentialMilliVolt scales the raw differential by 0.00356, so a
 * Differential of 1000 gives 3.56 mV.
 */
namespace Zalrevel.NeoBeat
{
    public class EcgData
    {
        private static readonly float MILLIVOLT_SCALE_FACTOR = 0.00356f;

        public static readonly short DELAY_FACTOR_ECG_250 = 59;

        public static readonly short DELAY_FACTOR_ECG_500 = 118;

        public short Differential { get; set; }
        public float DifferentialMilliVolt { get { return Differential * MILLIVOLT_SCALE_FACTOR; } }
        public short SigQual { get; set; }
        public bool QRS { get; set; }

        public EcgData()
        {

        }
    }
}
