using System;
using System.Collections.Generic;
using System.Globalization;
using RepCommon;
using RepGestionBase;
using RepMetier;

namespace ralrifen_Ventes
{
    /// <summary>
    /// Metier Ticket de service : le service (réparation, retouche…) qu'un article ou une sous-famille vend (table ts_params) — s'il
    /// est suivi (une fiche de suivi MetierSuiviService par service vendu) et combien d'exemplaires de son ticket s'impriment.
    /// </summary>
    public class MetierTicketService : CMetier
    {
        /// <summary>Ce que le service demande à la vente.</summary>
        public class InfoServiceTicket
        {
            public string Libelle = "";
            /// <summary>Le service vendu a une fiche de suivi.</summary>
            public bool Suivi;
            public int NombreDeCopy = 1;
            /// <summary>Délai (jours) du service : date prévue de la fiche.</summary>
            public int Delai;
        }

        private TClassTable _TSParams;

        public MetierTicketService()
        {
            TransactionClient = false;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.AucunServeur;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _TSParams = new TClassTable(Parent, new Ref_TSParams(), ContexteCMetier);
            return new TClassTable[] { _TSParams };
        }

        public static MetierTicketService LoadFromTSParams(ContexteMetier Contexte, long No_TSParams)
        {
            MetierTicketService Service = new MetierTicketService();
            Service.Load(Contexte, No_TSParams);
            return Service;
        }

        public long? GetTicketServiceNoTSParams() { return MetierDebit.Long(_TSParams, "no_ts_params"); }

        public InfoServiceTicket InfoService
        {
            get
            {
                return new InfoServiceTicket
                {
                    Libelle = MetierDebit.Str(_TSParams, "libelle"),
                    Suivi = MetierDebit.Bool(_TSParams, "suivi"),
                    NombreDeCopy = Math.Max(1, MetierDebit.Int(_TSParams, "nombredecopy")),
                    Delai = MetierDebit.Int(_TSParams, "delai"),
                };
            }
        }

        [ErreurAttribut(@"1 : Service sans libellé")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (MetierDebit.Str(_TSParams, "libelle").Trim() == "") Erreurs.Add(1);
            return Erreurs;
        }

        private class Ref_TSParams : TRefTable
        {
            public Ref_TSParams() : base("ts_params")
            {
                EvConstruction += (sender, e) => e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
            }
        }
    }

    /// <summary>
    /// Metier Suivi de service : la fiche (table tssuivis) d'un service suivi vendu — le service, la ligne de vente, le magasin, le
    /// client, le prix, la date prévue et les notes pour le client imprimées sur son ticket.
    /// </summary>
    public class MetierSuiviService : CMetier
    {
        private TClassTable _TSSuivis;

        public MetierSuiviService()
        {
            TransactionClient = true;
            SegmentationMagasin = false;
            RepPriorities = RepCommon.Constantes.RepPriorities.SaisieInteractive;
        }

        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            _TSSuivis = new TClassTable(Parent, new Ref_TSSuivis(), ContexteCMetier);
            return new TClassTable[] { _TSSuivis };
        }

        /// <summary>Une fiche neuve du service vendu par la ligne No_DetVte, au prix donné, prévue à la date du jour plus le délai du service.</summary>
        public static MetierSuiviService CreateSuiviService(ContexteMetier Contexte, long? No_TSParams, long? No_Magasin, long? No_Membre, decimal Prix, long? No_DetVte)
        {
            MetierSuiviService Suivi = new MetierSuiviService();
            Suivi._TSSuivis["no_ts_params"] = No_TSParams;
            Suivi._TSSuivis["no_magasin"] = No_Magasin;
            Suivi._TSSuivis["no_membre"] = No_Membre;
            Suivi._TSSuivis["prix"] = Prix;
            Suivi._TSSuivis["no_detvte"] = No_DetVte;
            int Delai = No_TSParams == null ? 0 : MetierTicketService.LoadFromTSParams(Contexte, No_TSParams.Value).InfoService.Delai;
            Suivi._TSSuivis["date_prevue"] = DateTime.Today.AddDays(Delai);
            return Suivi;
        }

        public static MetierSuiviService LoadFromTSSuivis(ContexteMetier Contexte, long No_TSSuivis)
        {
            MetierSuiviService Suivi = new MetierSuiviService();
            Suivi.Load(Contexte, No_TSSuivis);
            return Suivi;
        }

        public long? GetTSSuivieNoTSSuivis() { return MetierDebit.Long(_TSSuivis, "no_tssuivis"); }
        /// <summary>Les notes pour le client, une par ligne.</summary>
        public string[] GetTSSuivieNoteClients() { return MetierDebit.Str(_TSSuivis, "note_clients").Split(new[] { "\n" }, StringSplitOptions.None); }
        public void SetTSSuivieNoteClients(string[] Notes) { _TSSuivis["note_clients"] = string.Join("\n", Notes ?? new string[0]); }
        public DateTime? GetTSSuivieDatePrevue() { return MetierDebit.Date(_TSSuivis, "date_prevue"); }
        public void SetTSSuivieDatePrevue(DateTime? Date) { _TSSuivis["date_prevue"] = Date; }
        public int GetTSSuivieEtat() { return MetierDebit.Int(_TSSuivis, "etat"); }
        public void SetTSSuivieEtat(int Etat) { _TSSuivis["etat"] = Etat; }

        [ErreurAttribut(@"1 : Fiche de suivi sans service
                         2 : Fiche de suivi sans magasin")]
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            List<int> Erreurs = new List<int>();
            if (_TSSuivis["no_ts_params"] == null) Erreurs.Add(1);
            if (_TSSuivis["no_magasin"] == null) Erreurs.Add(2);
            return Erreurs;
        }

        private class Ref_TSSuivis : TRefTable
        {
            public Ref_TSSuivis() : base("tssuivis")
            {
                EvConstruction += (sender, e) =>
                {
                    e.Parent.Comportement.Force(TypeRW.LECTURE, "quarantaine");
                    e.Parent.SetLecture("note_clients", "");
                    e.Parent.SetLecture("etat", 0);
                    e.Parent.SetLecture("prix", 0m);
                };
            }
        }
    }
}
