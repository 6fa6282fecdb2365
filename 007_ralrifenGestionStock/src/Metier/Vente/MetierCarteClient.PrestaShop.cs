using System;
using System.Globalization;
using TemplateObjet.API;
using RepGestionBase;

namespace torbeZo
{
    public partial class MetierCarteClient
    {
        /// <summary>Une carte nouvelle (à écrire par Sauvegarde) portant ce code ; sans code (null ou ""), elle en reçoit un neuf à son écriture.</summary>
        public MetierCarteClient(string Code) : this()
        {
            if (!string.IsNullOrWhiteSpace(Code)) _Carte["code"] = Code.Trim();
        }

        /// <summary>La date d'émission de la carte.</summary>
        public void SetCarteClientDateEmit(DateTime DateEmit)
        {
            _Carte["date_emit"] = DateEmit.Date;
            _CalculValidite();
        }

        /// <summary>Le type de la carte (ce qu'elle fait, où elle vaut) ; sa durée de validité donne la date de fin de la carte à partir de son émission.</summary>
        public void SetCarteClientNoTypeCarte(ContexteMetier Contexte, long No_TypeCarte)
        {
            _Carte["no_typecarte"] = No_TypeCarte;
            _MetierTypeCarteClient = MetierTypeCarteClient.LoadFromTypeCarte(Contexte, No_TypeCarte);
            _CalculValidite();
        }

        /// <summary>Le membre (le client) qui porte la carte.</summary>
        public void SetCarteClientNoMembre(long No_Membre)
        {
            _Carte["no_membre"] = No_Membre;
        }

        private void _CalculValidite()
        {
            DateTime? Emise = DateCarte("date_emit");
            int Mois = _MetierTypeCarteClient == null ? 0 : _MetierTypeCarteClient.GetTypeCarteDureeValidite();
            if (Emise != null && Mois > 0)
                _Carte["date_validite"] = Emise.Value.AddMonths(Mois);
        }

        /// <summary>Écrit la carte ; une carte nouvelle sans code reçoit un code neuf (le numéro suivant de la séquence des numéros internes sur 12 chiffres et la clé EAN 13).</summary>
        public override void Sauvegarde(ContexteMetier ContexteMetier, bool Reload = false)
        {
            if (_Carte.IsCreation && GetCarteClientCode().Trim() == "")
            {
                long Suivant = Convert.ToInt64(ContexteMetier.SQLReader("SELECT nextval('no_interne')"), CultureInfo.InvariantCulture);
                string Corps = (Suivant % 1000000000000L).ToString("000000000000", CultureInfo.InvariantCulture);
                _Carte["code"] = Corps + Ean13.CalCulKey(Corps).ToString(CultureInfo.InvariantCulture);
            }
            base.Sauvegarde(ContexteMetier, Reload);
        }
    }
}
