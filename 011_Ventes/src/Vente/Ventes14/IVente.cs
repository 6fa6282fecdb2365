using System;

namespace Ventes
{

    /// <summary>
    /// Receives the IVente that raised the change.
    /// </summary>
    public delegate void IVenteDataChangeEventHandler(IVente Appel);

    public interface IVente
    {
        /// <summary>
        /// Appelé lorsque les données affichées sont désynchronisé avec les données affichées
        /// </summary>
        event IVenteDataChangeEventHandler DataChange;

        /// <summary>
        /// Arrête les traitement de l'IVente
        /// </summary>
        void StopTraitement();

        /// <summary>
        /// Param associé
        /// </summary>
        EventArgsIVente IVenteTraitement { set; }
    }

    /// <summary>
    /// Carries an untyped payload that cannot change after construction.
    /// </summary>
    public class EventArgsIVente : EventArgs
    {
        private object _Donnees;

        public object Donnees { get { return _Donnees; } }

        public EventArgsIVente(object Donnees)
        {
            _Donnees = Donnees;
        }
    }
}
