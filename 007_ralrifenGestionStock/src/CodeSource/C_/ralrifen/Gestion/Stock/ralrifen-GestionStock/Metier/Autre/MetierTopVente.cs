using System;
using System.Collections.Generic;
using RepMetier;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;

namespace norteRo.Metier.Autre
{
    /// <summary>
    /// Business object for one top-sales header (topventeent) and its topvente lines. The lines are
    /// children of the header and are saved together with it.
    /// </summary>
    public class MetierTopVente : CMetier
    {
        /// <summary>
        /// Appel à la classe TClassTable contenu un des classTable chargé par la classe CMetier
        /// </summary>
        private TClassTable _TopVentes;

        /// <summary>
        /// Constructeur de la classe métier
        /// </summary>
        public MetierTopVente()
            : base()
        {
            // These are sent as a low-priority synchronisation job, in blocks of 50 instructions,
            // with the transaction on the client side.
            TransactionClient = true;
            TailleBlockInstructions = 50;
            JobTypes = RepCommon.Constantes.JobTypes.Synchro;
            RepPriorities = RepCommon.Constantes.RepPriorities.Low;
        }

        /// <summary>
        /// Permet d'attribuer la table topventeent au tableau de classTable de la classe CMetier
        /// </summary>
        /// <param name="Parent"></param>
        /// <param name="ContexteCMetier"></param>
        /// <returns></returns>
        protected override TClassTable[] NewClass(TClassTable Parent, CMetier.ContexteCMetier ContexteCMetier)
        {
            // The reference is kept so the date accessors and AddTopVente can reach the header.
            // They fail on a null reference if called before NewClass has run.
            _TopVentes = new TClassTable(Parent, new Ref_TopVenteEnt(), ContexteCMetier);

            return new TClassTable[] { _TopVentes };
        }

        /// <summary>
        /// Méthode d'appel à la date liée à l'opération de vente
        /// </summary>
        /// <returns>Retourne la date liée à l'opération de vente</returns>
        public DateTime GetTopVenteEntDate()
        {
            return (DateTime)_TopVentes["date"];
        }
        
        /// <summary>
        /// Text fields are stored trimmed and lower-cased, so "  Pomme " becomes "pomme". The line
        /// is added before the fields are set, so a null text argument throws after the line
        /// exists.
        /// </summary>
        public MagicNumber AddTopVente(string Description, string Info1, string Info2, int Position)
        {
            TClassTable table = _TopVentes.GetTables("topvente").AddNewClassTable();

            table["description"] = Description.Trim().ToLower();
            table["info1"] = Info1.Trim().ToLower();
            table["info2"] = Info2.Trim().ToLower();
            table["position"] = Position;

            return table.MagicNumber;
        }

        /// <summary>
        /// Méthode permettant de mettre à jour la date liée à opération de vente
        /// </summary>
        /// <param name="Date">Date à mettre à jour</param>
        public void SetTopVenteEntDate(DateTime Date)
        {
            _TopVentes["date"] = Date;
        }

        /// <summary>
        /// Méthode de lectrure des classTables en base de données via la Date
        /// </summary>
        /// <param name="Contexte">Variable contenant les informations du connexion à la bases de données</param>
        /// <param name="Date">Date de filtre pour la variable topventeent</param>
        /// <returns>Retourne une classe CMetier chargée en fonction de la date</returns>
        public static MetierTopVente LoadFromTopVente(ContexteMetier Contexte, DateTime Date)
        {
            MetierTopVente metier = new MetierTopVente();
            // Only headers whose date equals the given date, as an SQL date literal, are loaded.
            metier.Load(Contexte, new ChampWhere("topventeent", string.Format("topventeent.date = '{0}'", StringSQL.FormatSQLDate(Date))));
            return metier;
        }

        /// <summary>
        /// Méthode de vérification des données
        /// </summary>
        /// <param name="ContexteMetier">Contexte de la classe métier</param>
        /// <returns>Retourne une liste d'entiers</returns>
        public override List<int> ListCheckData(ContexteMetier ContexteMetier)
        {
            // No checks are made here, so the result is always an empty list.
            return new List<int>();
        }

        /// <summary>
        /// Classe representant les informations de topventeent
        /// </summary>
        private class Ref_TopVenteEnt : TRefTable
        {
            /// <summary>
            /// Constructeur de la classe Ref_TopVenteEnt
            /// </summary>
            public Ref_TopVenteEnt()
                : base("topventeent")
            {
                // Evenement de l'objet
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // Each header owns a collection of topvente lines. Rows with quarantaine other
                    // than 0 are not read.
                    new TClassTables(e.Parent, new Ref_TopVente());
                    e.Parent.SetLecture("quarantaine", 0);
                    // The delete goes in at position 0 so it runs before this header's own
                    // instructions. With the condition "true" it removes every existing header, so
                    // a save leaves only the header being written.
                    e.Parent.EvConstructionInstructions += delegate(object sender2, InstructionsEventArgs e2)
                    {
                        // insertion des instructions de suppression de toutes les entetes de top vente
                        e2.Instructions.Insert(0, new InstructionDeleteWithCondition("topventeent", "true") { Erreur = false });
                    };
                };
            }
        }

        /// <summary>
        /// Classe representant les informations de topvente
        /// </summary>
        private class Ref_TopVente : TRefTable
        {
            /// <summary>
            /// Constructeur de la classe Ref_TopVente
            /// </summary>
            public Ref_TopVente()
                : base("topvente")
            {
                // Evenement de l'objet
                this.EvConstruction += delegate(object sender, EventArgsConstruction e)
                {
                    // Lines in quarantine are not read.
                    e.Parent.SetLecture("quarantaine", 0);
                };
            }
        }
    }
}
