/*
 * Writes a readable report of stock movement processing into a ULog, using SQL reads through
 * ContexteMetier. For each updated movement number it logs a heading, then quantities cancelled,
 * order remainders per size, and surplus received lines. It then logs the item and store errors
 * from DicModeleErreur. EcritureJournalNegatif adds a section for articles whose stock is below
 * zero after the movements. When Cde is set, the last loop logs one line per created entry and
 * gathers movement numbers into the caller's list. Each section heading goes out before the first
 * matching row only, so a section with no rows leaves no trace in the log.
 */
using System;
using System.Collections.Generic;

using System.Text;

using RepGestionBase;
using RepCommon;
using TemplateObjet.ParamsControl;
using System.Linq;
using logger;
using LoadResources;
using TemplateObjet.API;

namespace norteRo.Metier.Mouvement
{
	public partial class MetierMvt : RepMetier.CMetier, IOptionOArondi
	{
		public event EventHandler EvChangedModele;
		public event EventHandler EvReLoad;
		public event EventHandler<EventArgData> EvChangedParametre;

    #region Methodes statiques
    #region EcritureJournal


    /// <summary>
    /// No_MvtMagasins holds the movement numbers that were updated and drives the detailed
    /// sections. NoMvtMagasins is filled by this method for the caller, and only when Cde is true.
    /// Negatif only gates the negative-stock section. Cde picks between internal order and transfer
    /// wording and gates the final creation loop.
    /// </summary>
    private static void EcritureJournal(RepGestionBase.ContexteMetier ContexteMetier, System.Collections.Generic.Dictionary<string, norteRo.Metier.Mouvement.MetierMvt> DicMetierMvt, logger.ULog ulog, System.Collections.Generic.List<long> No_MvtMagasins, bool Negatif, bool Cde, System.Collections.Generic.Dictionary<string, norteRo.Metier.Mouvement.MetierMvt.RefErreur> DicModeleErreur, System.Collections.Generic.List<long> NoMvtMagasins)
    {
        // Caches collection labels by collection number, so each label is queried once per call.
        // For example, three Metier entries in collection 5 cost one SELECT on collection, not
        // three.
        System.Collections.Generic.Dictionary<long, string> DicLibColl;

        // Shared by every reader callback below and reset before each query. The first row sets it
        // and logs the section heading, so a query that returns no rows logs no heading at all.
        bool test = false;

        //Modèle annulé dans le mvt
        if (No_MvtMagasins.Count > 0)
        {
            // The header rows are gathered into this list first. The per-movement queries then run
            // after this reader has finished, not from inside its callback.
            System.Collections.Generic.List<EnteteInfo> listinfo = new System.Collections.Generic.List<EnteteInfo>();

            //Récupération des info
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("SELECT co.libelle, mm.code_ent, mm.no_mvtmagasin  ");
            sb.Append("FROM mvtmagasin AS mm ");
            sb.Append("LEFT JOIN collection AS co USING(no_collection) ");
            sb.AppendFormat("WHERE mm.no_mvtmagasin IN({0})", RepCommon.StringSQL.GenerationIN(No_MvtMagasins));   //CHG SUR-ID
            ContexteMetier.SQLReader(sb.ToString(), (RepGestionSQL.SQLReaderResult SqlDataResult) =>
            {
                // Constructor order is collection label, entry code, then movement number. Later
                // steps use Code_Ent for the heading and No_MvtMagasin to filter the detail
                // queries.
                listinfo.Add(new EnteteInfo(SqlDataResult.DataReader.GetString(0), SqlDataResult.DataReader.GetInt64(1), SqlDataResult.DataReader.GetInt64(2)));  //CHG INT64
            });

            foreach (EnteteInfo item in listinfo)
            {
                // Cde only changes the wording of the heading: internal order when true, transfer
                // otherwise. The detail queries that follow are the same in both cases.
                if (Cde)
                    ulog.Info(LoadResources.LoadPack.StringFormat("Mise à jour de la commande interne {0} dans la collection {1}", RepCommon.ProcedureFormatage.PCode(ContexteMetier.UserParams, null, item.Code_Ent), item.LibelleCollection)); //CHG COMMANDE
                else
                    ulog.Info(LoadResources.LoadPack.StringFormat("Mise à jour du transfert {0} dans la collection {1}", RepCommon.ProcedureFormatage.PCode(ContexteMetier.UserParams, null, item.Code_Ent), item.LibelleCollection)); //LOADRESOURCE

                sb = new System.Text.StringBuilder();
                // Column 6 is the cancelled quantity qt_a. Only detail lines with a positive value
                // are kept, so sizes with nothing cancelled are not listed.
                sb.Append("SELECT m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, d.qt_a  ");
                sb.Append("FROM mvtdet AS d ");
                sb.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                sb.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                sb.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                sb.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                sb.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                sb.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                sb.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                sb.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                sb.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                sb.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                sb.AppendFormat("WHERE mm.no_mvtmagasin = {0} AND d.qt_a > 0 ", item.No_MvtMagasin);
                // Sizes are sorted by lt.ordre, the size order kept in libtaille, rather than by
                // their label text.
                sb.Append("ORDER BY m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");
                test = false;
                ContexteMetier.SQLReader(sb.ToString(), (RepGestionSQL.SQLReaderResult SqlDataResult) =>
                {
                    if (!test)
                    {
                        test = true;
                        ulog.Info(LoadResources.LoadPack.Translate("Modèle(s) annulé(s) dans le bon : "));
                    }

                    // The model label is built with FormatString.SansChaineVide from the
                    // upper-cased model code, the four level labels passed through StylePrenom,
                    // and the upper-cased size label. The quantity is appended as {1}.
                    ulog.Warning(LoadResources.LoadPack.StringFormat("{0} quantité annulée : {1}",
                        TemplateObjet.API.FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)),
                        TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)),
                        TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6)));
                });



                //Modèle avec une quantité en commande -> reliquat par taille
                sb = new System.Text.StringBuilder();
                // Remainder per size = ordered - moved against the order - cancelled. For example,
                // qt_cde 10, qt_mvtcde 6 and qt_a 1 log a remainder of 3. A result of 0 or below
                // is dropped by the WHERE clause.
                sb.Append("SELECT m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, d.qt_cde - d.qt_mvtcde - qt_a ");
                sb.Append("FROM mvtdet AS d ");
                sb.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                sb.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                sb.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                sb.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                sb.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                sb.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                sb.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                sb.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                sb.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                sb.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                sb.AppendFormat("WHERE mm.no_mvtmagasin = {0} AND d.qt_cde - d.qt_mvtcde - qt_a > 0 ", item.No_MvtMagasin);
                sb.Append("ORDER BY m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");
                test = false;
                ContexteMetier.SQLReader(sb.ToString(), (RepGestionSQL.SQLReaderResult SqlDataResult) =>
                {
                    if (!test)
                    {
                        test = true;
                        ulog.Info(LoadResources.LoadPack.Translate("Modèle(s) en reliquat de commande : "));
                    }
                    ulog.Warning(LoadResources.LoadPack.StringFormat("{0} quantité en commande : {1}",
                        TemplateObjet.API.FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)),
                        TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)),
                        TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6)));
                });



                //Erreur de reception par rapport au bon (quantité en trop)  
                sb = new System.Text.StringBuilder();
                // The parentheses enclose both SELECTs of the UNION, so the trailing ORDER BY
                // sorts the combined rows.
                sb.Append("(");
                // First branch: lines where more was moved than was ordered. For example, qt_mvt 5
                // against qt_mvtcde 3 logs 2 in surplus. lt.ordre and the niv aliases are selected
                // so the outer ORDER BY can name them.
                sb.Append("SELECT m.code_modele, n1.libelle as niv1, n2.libelle as niv2, n3.libelle as niv3, n4.libelle as niv4, lt.libelle as taille, d.qt_mvt - d.qt_mvtcde, lt.ordre  ");
                sb.Append("FROM mvtdet AS d ");
                sb.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                sb.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                sb.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                sb.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                sb.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                sb.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                sb.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                sb.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                sb.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                sb.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                sb.AppendFormat("WHERE mm.no_mvtmagasin = {0} AND d.qt_mvt - d.qt_mvtcde > 0", item.No_MvtMagasin);

                //Erreur de reception par rapport au bon (modele en plus qui n'ont pas ete saisis)
                sb.Append(" UNION ");
                // Second branch: detail lines of movements linked to this one through
                // mvtmagasinlien, where no_mvtmagasinref is this movement. It keeps only those
                // whose article model/size pair never appears in this movement, and reports the
                // whole qt_mvt. It has the same column shape as the first branch, and UNION drops
                // rows that are identical in both.
                sb.Append("SELECT m.code_modele, n1.libelle as niv1, n2.libelle as niv2, n3.libelle as niv3, n4.libelle as niv4, lt.libelle as taille, d.qt_mvt, lt.ordre ");
                sb.Append("FROM mvtdet AS d ");
                sb.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                sb.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                sb.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                sb.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                sb.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                sb.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                sb.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                sb.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                sb.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                sb.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                sb.Append("LEFT JOIN mvtmagasinlien AS mml ON(mml.no_mvtmagasinvers = mm.no_mvtmagasin) ");
                sb.AppendFormat("WHERE mml.no_mvtmagasinref = {0} AND d.qt_mvt > 0 " +
                    "AND (a.no_critmod, a.no_libtaille) NOT IN( SELECT distinct a1.no_critmod, a1.no_libtaille FROM mvtdet AS d1 " +
                    "LEFT JOIN mvtlig AS l1 ON (d1.no_mvtlig = l1.no_mvtlig) " +
                    "LEFT JOIN mvtmagasin AS mm1 ON(l1.no_mvtmagasin = mm1.no_mvtmagasin) " +
                    "LEFT JOIN article AS a1 ON(a1.no_article = d1.no_article) " +
                    "WHERE mm1.no_mvtmagasin = {0}) ", item.No_MvtMagasin);
                sb.Append(") ");
                sb.Append("ORDER BY code_modele, niv1, niv2, niv3, niv4, ordre");
                test = false;
                ContexteMetier.SQLReader(sb.ToString(), (RepGestionSQL.SQLReaderResult SqlDataResult) =>
                {
                    if (!test)
                    {
                        test = true;
                        ulog.Info(LoadResources.LoadPack.Translate("Modèle(s) en surplus de réception dans le bon : "));
                    }

                    ulog.Warning(LoadResources.LoadPack.StringFormat("{0} quantité en plus : {1}",
                        TemplateObjet.API.FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)),
                        TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)),
                        TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6)));
                });
            }
            // This block sits inside the No_MvtMagasins check, so errors are logged only when at
            // least one movement was updated. test is reset once before the loop, so a single
            // heading covers all errors.
            if (DicModeleErreur.Count > 0)
            {
                test = false;
                foreach (RefErreur Err in DicModeleErreur.Values)
                {
                    // Errors with a zero quantity are skipped and produce no query.
                    if (Err.Qte != 0)
                    {
                        sb = new System.Text.StringBuilder();
                        // DISTINCT collapses duplicate critcode rows for the same model/size pair,
                        // so each error is logged once.
                        sb.Append("SELECT distinct m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, me.code_magasin, mr.code_magasin, lt.ordre ");
                        sb.Append("FROM critcode AS cc ");
                        sb.Append("LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) ");
                        sb.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                        sb.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                        sb.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                        sb.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                        sb.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                        sb.Append("LEFT JOIN libtaille AS lt ON(cc.no_libtaille = lt.no_libtaille) ");
                        // magasin is joined twice on fixed numbers only to fetch the codes of the
                        // emitting (me) and receiving (mr) stores. These are columns 6 and 7.
                        sb.AppendFormat("LEFT JOIN magasin AS me ON(me.no_magasin = {0}) ", Err.No_MagasinE);
                        sb.AppendFormat("LEFT JOIN magasin AS mr ON(mr.no_magasin = {0}) ", Err.No_MagasinR);
                        sb.AppendFormat("WHERE cc.no_critmod = {0} AND cc.no_libtaille = {1} ", Err.No_Critmod, Err.No_LibTaille);
                        sb.Append("ORDER BY  m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");
                        ContexteMetier.SQLReader(sb.ToString(), (RepGestionSQL.SQLReaderResult SqlDataResult) =>
                        {
                            if (!test)
                            {
                                test = true;
                                ulog.Info(LoadResources.LoadPack.Translate("Modèle(s) existant dans aucun bon  : "));
                            }

                            // The quantity comes from Err.Qte, not from the database. The store
                            // codes fill {2} and {3} as source -> destination.
                            ulog.Warning(LoadResources.LoadPack.StringFormat("{0} quantité demandé : {1}, Mag {2} -> Mag {3}",
                                TemplateObjet.API.FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)),
                                TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)),
                                TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), Err.Qte,
                                SqlDataResult.DataReader.GetString(6), SqlDataResult.DataReader.GetString(7)));

                        });
                    }
                }
            }
        }
        // This runs whether or not any movement was updated, because the outer check ends above.
        // It returns at once when Negatif is false.
        EcritureJournalNegatif(ContexteMetier, Negatif, DicMetierMvt, ulog);

        DicLibColl = new System.Collections.Generic.Dictionary<long, string>();
        // The body only acts when Cde is true. Otherwise the loop does nothing and NoMvtMagasins
        // stays as the caller passed it.
        foreach (var Metier in DicMetierMvt.Values)
        {
            if (Cde)
            {
                // The label is read from the result of the scalar SQLReader call by ToString, then
                // stored under the collection number.
                if (!DicLibColl.ContainsKey(Metier.GetMvtEntNoCollection()))
                    DicLibColl.Add(Metier.GetMvtEntNoCollection(), ContexteMetier.SQLReader(string.Format("SELECT libelle FROM collection WHERE no_collection = {0}", Metier.GetMvtEntNoCollection())).ToString());

                // EmissionStock and ReceptionStock share the transfer wording, and CommandeInterne
                // gets the internal order wording. Any other type logs no creation line.
                switch (Metier.GetMvtEntTypeEntConfiguration())
                {
                    case TypeRealMvt.EmissionStock:
                    case TypeRealMvt.ReceptionStock:
                        foreach (long cdeInt in Metier.GetListCodeEnt())//cdeInt est obligatoire
                            ulog.Info(LoadResources.LoadPack.StringFormat("Création du transfert {0} dans la collection {1}", RepCommon.ProcedureFormatage.PCode(ContexteMetier.UserParams, null, cdeInt), DicLibColl[Metier.GetMvtEntNoCollection()])); //LOADRESOURCE
                        break;

                    case TypeRealMvt.CommandeInterne:
                        foreach (long cdeInt in Metier.GetListCodeEnt())//cdeInt est obligatoire
                            ulog.Info(LoadResources.LoadPack.StringFormat("Création de la commande interne {0} dans la collection {1}", RepCommon.ProcedureFormatage.PCode(ContexteMetier.UserParams, null, cdeInt), DicLibColl[Metier.GetMvtEntNoCollection()])); //CHG COMMANDE
                        break;
                }

                // This line is outside the switch, so every Metier adds its movement numbers to
                // the caller's list whatever its type.
                NoMvtMagasins.AddRange(Metier.GetMvtMagasinsNoMvtMagasins(TypeRealMvt.Aucune));
            }
        }
    }

    /// <summary>
    /// Lists, per Metier, the articles left with negative stock by its movements. Each Metier whose
    /// type is in the switch gets its own heading and rows.
    /// </summary>
    private static void EcritureJournalNegatif(RepGestionBase.ContexteMetier ContexteMetier, bool Negatif, System.Collections.Generic.Dictionary<string, norteRo.Metier.Mouvement.MetierMvt> DicMetierMvt, logger.ULog ulog)
    {
        if (!Negatif)
            return;

        //Stock négatif
        foreach (var Metier in DicMetierMvt.Values)
        {
            // Only these five types are checked. CommandeInterne and any other type produce no
            // negative-stock section.
            switch (Metier.GetMvtEntTypeEntConfiguration())
            {
                case TypeRealMvt.VenteClient:
                case TypeRealMvt.ReceptionFournisseur:
                case TypeRealMvt.AjustementStock:
                case TypeRealMvt.EmissionStock:
                case TypeRealMvt.ReceptionStock:
                    // typeInv is the type used to match mvtmagasin.typeent. For example, a
                    // ReceptionStock Metier looks up headers stored with the EmissionStock type.
                    TypeRealMvt typeInv = Metier.GetMvtEntTypeEntConfiguration();

                    //Un réception d'un mouve inventorié->mettre en emission avant la reception
                    if (typeInv == TypeRealMvt.ReceptionStock)
                        typeInv = TypeRealMvt.EmissionStock;



                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // The column positions are used by index below: 0-5 model and size labels, 6
                    // stock, 7 store code, 9-11 store name, town and company, 12 collection label.
                    sb.Append("SELECT distinct m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle, a.stock, ma.code_magasin, lt.ordre, ma.nom, ma.ville, ma.t_nomsociete, co.libelle ");
                    sb.Append("FROM mvtdet AS d ");
                    sb.Append("LEFT JOIN mvtlig AS l ON(d.no_mvtlig = l.no_mvtlig) ");
                    sb.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
                    sb.Append("LEFT JOIN collection AS co USING(no_collection) ");
                    sb.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
                    sb.Append("LEFT JOIN magasin AS ma ON(a.no_magasin = ma.no_magasin) ");
                    sb.Append("LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) ");
                    sb.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                    sb.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                    sb.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                    sb.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                    sb.Append("LEFT JOIN niveau4 AS n4 ON(c.no_niveau4 = n4.no_niveau4) ");
                    sb.Append("LEFT JOIN libtaille AS lt ON(a.no_libtaille = lt.no_libtaille) ");
                    // Rows are kept only if they belong to this Metier's entry codes, the matched
                    // type, maj equal to 2, and the Metier's collection, and only if the article
                    // stock is below zero.
                    sb.AppendFormat("WHERE mm.code_ent IN({0}) AND mm.typeent = {1} AND mm.maj = {2} AND a.stock < 0 AND mm.no_collection = {3} ",
                        RepCommon.StringSQL.GenerationIN(Metier.GetListCodeEnt()), (int)typeInv, 2, Metier.GetMvtEntNoCollection());

                    sb.Append("ORDER BY  m.code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.ordre");
                    // This is declared per Metier, so every Metier with negative-stock rows gets
                    // its own heading.
                    bool test = false;
                    ContexteMetier.SQLReader(sb.ToString(), (RepGestionSQL.SQLReaderResult SqlDataResult) =>
                    {
                        //Affichage du journal
                        System.Collections.Generic.List<string> RefCode = new System.Collections.Generic.List<string>();
                        // Builds the list of distinct formatted entry codes for the heading. It is
                        // rebuilt on each row, but only the first row's copy reaches the log.
                        foreach (long cde in Metier.GetListCodeEnt())
                        {
                            string codeRalriFen = RepCommon.ProcedureFormatage.PCode(null, null, cde);
                            if (!RefCode.Contains(codeRalriFen))
                                RefCode.Add(codeRalriFen);
                        }
                        if (!test)
                        {
                            test = true;
                            // The heading takes the collection label from the first returned row.
                            // The codes are joined by GenerationIN, the same routine that builds
                            // SQL IN lists.
                            ulog.Info(LoadResources.LoadPack.StringFormat("Modèles avec un stock négatif après le(s) mouvement(s) : {0} de la collection {1}", RepCommon.StringSQL.GenerationIN(RefCode), SqlDataResult.DataReader.GetString(12))); //CHG SUR-ID  //CHG COLLECTION
                        }

                        // The placeholder order differs from the argument order: {1} is the stock
                        // value and {2} the store text from PMagasin. The line therefore reads
                        // model, store, then stock.
                        ulog.Warning(LoadResources.LoadPack.StringFormat("{0} ,Magasin {2}, stock : {1}",
                            TemplateObjet.API.FormatString.SansChaineVide(SqlDataResult.DataReader.GetString(0).ToUpper(), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(1)),
                            TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(2)), TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(3)),
                            TemplateObjet.API.FormatString.StylePrenom(SqlDataResult.DataReader.GetString(4)), SqlDataResult.DataReader.GetString(5).ToUpper()), SqlDataResult.DataReader.GetInt32(6),
                            RepCommon.ProcedureFormatage.PMagasin(ContexteMetier.UserParams, null, SqlDataResult.DataReader.GetInt32(7), SqlDataResult.DataReader.GetString(9), SqlDataResult.DataReader.GetString(10), SqlDataResult.DataReader.GetString(11))));//IDFORMATMAGASIN         
                    });
                    break;
            }
        }
    }
    #endregion
    #endregion
	}

}
