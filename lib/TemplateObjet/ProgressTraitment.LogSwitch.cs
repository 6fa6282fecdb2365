using System;
using logger;

namespace TemplateObjet
{
    public partial class ProgressTraitment
    {
        /// <summary>
        /// Fait écrire le traitement dans un autre journal jusqu'au Dispose, qui lui rend le journal qu'il avait.
        /// </summary>
        public class LogSwitch : IDisposable
        {
            readonly ProgressTraitment _Traitment;
            readonly ULog _Precedent;
            bool _Fini;

            /// <summary>Le journal en vigueur jusqu'au Dispose.</summary>
            public readonly ULog Log;

            public LogSwitch(ProgressTraitment Traitment, ULog Log)
            {
                _Traitment = Traitment;
                _Precedent = Traitment._Logs;
                this.Log = Log;
                Traitment._Logs = Log;
            }

            public void Dispose()
            {
                if (_Fini) return;
                _Fini = true;
                _Traitment._Logs = _Precedent;
            }
        }
    }
}
