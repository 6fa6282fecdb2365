using System.Collections.Generic;
using System.Threading;

namespace TemplateObjet
{
    public partial class ProgressTraitment
    {
        readonly List<CancellationTokenSource> _Jetons = new List<CancellationTokenSource>();

        /// <summary>Un jeton d'annulation (tâches .NET, HttpClient…) annulé quand le traitement l'est (l'annulation d'un parent annule ses enfants enregistrés).</summary>
        public CancellationToken CreateCancelToken()
        {
            CancellationTokenSource Source = new CancellationTokenSource();
            lock (_Jetons) _Jetons.Add(Source);
            if (IsCancelled) Source.Cancel();
            return Source.Token;
        }

        void AnnulerJetons()
        {
            CancellationTokenSource[] Jetons;
            lock (_Jetons)
            {
                Jetons = _Jetons.ToArray();
                _Jetons.Clear();
            }
            foreach (CancellationTokenSource Source in Jetons) Source.Cancel();
        }

        /// <summary>Attend ms millisecondes ; lève CancelException dès que le traitement est annulé.</summary>
        public void CancelableSleep(int ms)
        {
            System.DateTime Fin = System.DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                CancelCheck();
                int Reste = (int)(Fin - System.DateTime.UtcNow).TotalMilliseconds;
                if (Reste <= 0) return;
                Thread.Sleep(Reste < CancelPollMs ? Reste : CancelPollMs);
            }
        }
    }
}
