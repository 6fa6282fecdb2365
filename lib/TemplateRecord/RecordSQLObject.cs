using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using DesignProgress;
using LienSGBDM;
using LienSGBDM.UIs;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace TemplateRecord
{
    /// <summary>
    /// La fiche d'une ligne de table : en modification, SqlSelect (la ligne de la référence : « {0} » y est remplacé par la
    /// référence, sinon la condition IdTable = référence est ajoutée) est lue et ses valeurs, en texte, passées à
    /// ReceiptSQLData ; à la validation, CheckData puis l'instruction de réplication de la création (InstructionAdd) ou de la
    /// modification (InstructionUpdate) est envoyée ; la référence d'une création est le numéro que la base a donné à IdTable.
    /// </summary>
    public class RecordSQLObject : RecordTemplate
    {
        /// <summary>Le schéma de la table de la fiche (les zones de saisie y prennent leurs champs).</summary>
        public FileSchema TableSchema = new FileSchema();

        /// <summary>Le champ numéro de la table (no_&lt;table&gt;).</summary>
        public string IdTable { get; set; } = "";

        /// <summary>La lecture de la ligne (ses champs, dans l'ordre qu'attend ReceiptSQLData).</summary>
        public string SqlSelect { get; set; } = "";

        /// <summary>Les valeurs de la ligne lue, en texte (NULL : chaîne vide ; booléen : « 1 » ou « 0 »).</summary>
        protected virtual void ReceiptSQLData(string[] SqlDatas) { }

        /// <summary>L'instruction qui crée la ligne.</summary>
        protected virtual Instruction InstructionAdd() { return null; }

        /// <summary>L'instruction qui modifie la ligne de la référence.</summary>
        protected virtual Instruction InstructionUpdate(string reference) { return null; }

        /// <summary>L'instruction qui supprime (ou met en quarantaine) la ligne de la référence.</summary>
        protected virtual Instruction InstructionDelete(string reference, string Quarantaine) { return null; }

        /// <summary>Supprime la ligne de la référence (Quarantaine : « 1 » pour la mettre en quarantaine) : envoie InstructionDelete.</summary>
        public void Supprimer(RepGestionBase.ContexteMetier Contexte, string Reference, string Quarantaine)
        {
            Instruction i = InstructionDelete(Reference, Quarantaine);
            if (i == null) throw new InvalidOperationException(LoadResources.LoadPack.Translate("Cette fiche ne sait pas supprimer ses enregistrements."));
            Contexte.SendToReplicateur(i);
        }

        /// <summary>La requête de lecture de la ligne Reference.</summary>
        public string RequeteLecture(string Reference)
        {
            string r = (Reference ?? "").Replace("'", "''");
            if (SqlSelect.Contains("{0}")) return string.Format(SqlSelect, r);
            string condition = string.Format("{0} = '{1}'", string.IsNullOrEmpty(IdTable) ? "no_" + GetSQLTableName() : IdTable, r);
            int where = SqlSelect.IndexOf(" WHERE ", StringComparison.OrdinalIgnoreCase);
            return where >= 0 ? SqlSelect + " AND " + condition : SqlSelect + " WHERE " + condition;
        }

        protected override void ChargerCreation()
        {
            Montrer();
        }

        protected override void ChargerModification(string Reference, bool Clone)
        {
            string[] valeurs = null;
            string requete = RequeteLecture(Reference);
            SGBDM.Action(Fenetre ?? FindForm(),
                c =>
                {
                    c.SQLReader(requete, resultat =>
                    {
                        if (valeurs != null) return;
                        valeurs = new string[resultat.DataReader.FieldCount];
                        for (int i = 0; i < valeurs.Length; i++) valeurs[i] = Texte(resultat.DataReader.GetValue(i));
                    });
                    if (valeurs == null)
                        throw new logger.UEG_Exception((int)logger.ErrorType.UserBAD,
                            LoadResources.LoadPack.StringFormat("L'enregistrement {0} n'existe plus.", Reference));
                },
                t =>
                {
                    ReceiptSQLData(valeurs);
                    Montrer();
                });
        }

        static string Texte(object v)
        {
            if (v == null || v is DBNull) return "";
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        protected override string Enregistrer(Traitment Traitment)
        {
            ContexteFrontEnd c = new ContexteFrontEnd(Traitment);
            if (IsCreation)
            {
                Instruction i = InstructionAdd();
                if (i == null) return "";
                NoReturns retours = c.SendToReplicateur(i);
                if (retours != null)
                    foreach (NoReturns.IDRetour r in retours.ListMagic)
                        if (r.Valeur != null && (string.IsNullOrEmpty(IdTable) || string.Equals(r.Champ, IdTable, StringComparison.OrdinalIgnoreCase)))
                            return Convert.ToString(r.Valeur, CultureInfo.InvariantCulture);
                return "";
            }
            Instruction u = InstructionUpdate(GetActiveReference());
            if (u != null) c.SendToReplicateur(u);
            return GetActiveReference();
        }
    }
}
