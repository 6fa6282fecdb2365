/*
 * Turns sales-detail rows into an SLSRPT EDIFACT interchange. When the base raises EvUNB, the
 * handler attaches a new UNG group to the UNB and resets its line counter. Enregistrement then
 * walks the rows returned by Query. It opens a new UNH message with its header segments whenever
 * the brand changes, and it appends location, date and line-item segments for each row. Query
 * sorts the rows by brand, then date, then store, and the change checks in Enregistrement depend
 * on that order. The _UNH and _UNG fields carry the current message and group from the handler
 * into the row loop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using RepCommon;
using RepGestionBase;
using mellaNia.TacheCron;
using TemplateObjet;
using mellaNia.EDI.Block;

namespace mellaNia.ExportationEDI
{
	class ExporteurSlsrpt : ExportateurEDI
	{
		private const string Groupe = "SLSRPT";
		/// <summary>
		/// The message being filled. It is replaced each time the brand changes, so every segment
		/// added afterwards goes into the latest brand's message.
		/// </summary>
		private UNH _UNH;
		/// <summary>
		/// Set by the EvUNB handler, and Enregistrement adds each new UNH to it. The handler must
		/// therefore have run for the current UNB before any rows are written.
		/// </summary>
		private UNG _UNG;

		public ExporteurSlsrpt(ParamExportEdi ParamExportEdi) : base(ParamExportEdi)
		{
			// With this subscription, every UNB the base raises gets its own UNG before any
			// message is added to it.
			EvUNB += new System.EventHandler<UNBEventArgs>(ExportateurInvrpt_EvUNB);
		}

		/// <summary>
		/// Builds the group header from the cron arguments and _Date, then adds it to the UNB. It
		/// sets UNB.Cpt to 0, so LIN numbering starts again at 1 in each interchange.
		/// </summary>
		private void ExportateurInvrpt_EvUNB(System.Object sender, UNBEventArgs e)
		{
			_UNG = new UNG(e.UNB.UNA);
			_UNG.IdentificationDeGroupeFonctionnel = Groupe;
			_UNG.S006.IdentificationDeLEmetteur = _ParamExportEdi.CronArgsExportEDI.IdentificationDeLEmetteur;
			_UNG.S006.QualifiantDuCodeDIdentificationEmetteur = "14";
			_UNG.S007.IdentificationDuDestinataireDeLApplication = _ParamExportEdi.CronArgsExportEDI.IdentificationDuDestinataire;
			_UNG.S007.QualifiantDuCodeDIdentificationApplication = "14";
			_UNG.S004.DateDePreparation = string.Format("{0:yyMMdd}", _Date);
			_UNG.S004.HeureDePreparation = string.Format("{0:HHmm}", _Date);
			// The UNH reference numbers below come from the same CalCulNoEdi() method.
			_UNG.NumDeReferenceDuGroupeFonctionnel = CalCulNoEdi().ToString();
			_UNG.AgenceDeControle = "UN";
			_UNG.S008.NumeroDeLaVersionDuMessage = "D";
			_UNG.S008.NumeroDEdition = "96A";
			_UNG.S008.CodeAttribueParLAssociation = "EAN004";
			e.UNB.UNGs.Add(_UNG);
			e.UNB.Cpt = 0;
		}

		/// <summary>
		/// infos is ignored. The name comes only from UTC time down to milliseconds, following the
		/// pattern SLSRPT_yyyyMMdd_HHmmssfff.edi.
		/// </summary>
		public override string NameFile(params object[] infos)
		{
			return string.Format("SLSRPT_{0:yyyyMMdd}_{0:HHmmssfff}.edi", DateTime.UtcNow);
		}

		/// <summary>
		/// Each row holds, in order: date, code, pvt, taxe1, remise, pv, qt_vte, store number and
		/// brand number. Rows with a null or DBNull date are skipped and take no line number.
		/// </summary>
		protected override void Enregistrement(ProgressTraitment Traitement, UNB UNB, List<UNB> UNBs, List<object[]> ListDonnee)
		{
			// NoMarque holds the brand of the open message. NoMagRPT and DateRPT hold the store
			// identification and day last written as LOC/DTM.
			string NoMarque = "";
			string DateRPT = "";
			string NoMagRPT = "";

			foreach (object[] oSql in ListDonnee)
			{
				Traitement.CancelCheck();

				if (oSql[0] != null && oSql[0] != DBNull.Value)
				{
					// UNB.Cpt runs across all messages of the same UNB, so line numbers keep
					// counting when a new brand opens a message.
					UNB.Cpt++;

					string NoMag = Convert.ToString(oSql[7]);
					// Because Query sorts by brand first, each brand's rows arrive together and
					// produce exactly one message.
					if (NoMarque != Convert.ToString(oSql[8]))
					{
						NoMarque = Convert.ToString(oSql[8]);
						// Clearing NoMagRPT makes the store comparison below differ for any
						// non-empty store identification. Each new message therefore begins with
						// its own LOC and DTM.
						NoMagRPT = "";

						_UNH = new UNH(UNB.UNA);
						_UNH.NumeroDeReferenceDuMessage = CalCulNoEdi().ToString();
						_UNH.S009.IdentificationTypeDeMessage = Groupe;
						_UNH.S009.NumeroDeLaVersionDuMessage = "D";
						_UNH.S009.NumeroDEdition = "96A";
						_UNH.S009.AgenceDeControle = "UN";
						_UNH.S009.CodeAttribueParLAssociation = "EAN004";
						_UNG.UNHs.Add(_UNH);

						BGM bgm = new BGM(UNB.UNA);
						bgm.C002.NomDuDocumentOuMessageEnCode = "73E";
						bgm.C002.OrganismeResponsableDeLaListeDeCodes = "9";
						bgm.NumeroDuDocumentOuMessage = _UNH.NumeroDeReferenceDuMessage;
						_UNH.WriteEDIs.Add(bgm);

						DTM dtmAuj = new DTM(UNB.UNA);
						dtmAuj.C507.QualifiantDeLaDateOuHeureOuPeriode = "137";
						// The document date uses the local clock at run time, while the two period
						// dates below use _Date.
						dtmAuj.C507.DateOuHeureOuPeriode = string.Format("{0:yyyyMMdd}", DateTime.Now);
						dtmAuj.C507.QualifiantDuFormatDeLaDateOuHeureOuPeriode = "102";
						_UNH.WriteEDIs.Add(dtmAuj);

						DTM dtmReference = new DTM(UNB.UNA);
						dtmReference.C507.QualifiantDeLaDateOuHeureOuPeriode = "90";
						// Start of the reporting window. It matches the lower bound in Query: with
						// XJouDebut = 7, it is seven days before _Date.
						dtmReference.C507.DateOuHeureOuPeriode = string.Format("{0:yyyyMMdd}", _Date.AddDays(-_ParamExportEdi.CronArgsExportEDI.XJouDebut));
						dtmReference.C507.QualifiantDuFormatDeLaDateOuHeureOuPeriode = "102";
						_UNH.WriteEDIs.Add(dtmReference);

						DTM dtmPeriode = new DTM(UNB.UNA);
						dtmPeriode.C507.QualifiantDeLaDateOuHeureOuPeriode = "91";
						dtmPeriode.C507.DateOuHeureOuPeriode = string.Format("{0:yyyyMMdd}", _Date);
						dtmPeriode.C507.QualifiantDuFormatDeLaDateOuHeureOuPeriode = "102";
						_UNH.WriteEDIs.Add(dtmPeriode);

						NAD nadSU = new NAD(UNB.UNA);
						nadSU.QualifiantDeLIntervenant = "SU";
						// The SU and SE parties both carry the brand's IdentificationDuFournisseur
						// from _DMarque.
						nadSU.C082.IdentificationDeLintervenant = _DMarque[NoMarque].IdentificationDuFournisseur;
						nadSU.C082.OrganismeResponsableDeLaListeDeCodes = "9";
						_UNH.WriteEDIs.Add(nadSU);

						NAD nadSE = new NAD(UNB.UNA);
						nadSE.QualifiantDeLIntervenant = "SE";
						nadSE.C082.IdentificationDeLintervenant = _DMarque[NoMarque].IdentificationDuFournisseur;
						nadSE.C082.OrganismeResponsableDeLaListeDeCodes = "9";
						_UNH.WriteEDIs.Add(nadSE);

						NAD nadBY = new NAD(UNB.UNA);
						nadBY.QualifiantDeLIntervenant = "BY";
						// The BY party is the interchange sender taken from the cron arguments.
						nadBY.C082.IdentificationDeLintervenant = _ParamExportEdi.CronArgsExportEDI.IdentificationDeLEmetteur;
						nadBY.C082.OrganismeResponsableDeLaListeDeCodes = "9";
						_UNH.WriteEDIs.Add(nadBY);

						CUX cux = new CUX(UNB.UNA);
						cux.C504_0.QualifiantDeLUtilisationDeLaMonnaie = "2";
						cux.C504_0.Monnaie = "EUR";
						cux.C504_0.QualifiantDeLaMonnaie = "10";
						_UNH.WriteEDIs.Add(cux);
					}

					string Magasin = _DMagasin[NoMag].IdentificationDuMagasin;
					string date = string.Format("{0:yyyyMMdd}", Convert.ToDateTime(oSql[0]));

					// LOC and DTM are written only when the store or the day differs from the
					// previous line. Lines for the same store on the same day share one pair. This
					// relies on Query sorting by date, then store, within each brand.
					if ((NoMagRPT != Magasin) || (DateRPT != date))
					{
						LOC loc = new LOC(UNB.UNA);
						loc.QualifiantDuLieuOuEmplacement = "162";
						loc.C517.IdentificationDuLieuOuEmplacement = _DMagasin[NoMag].IdentificationDuMagasin;
						loc.C517.OrganismeResponsableDeLaListeDeCodes = "9";
						_UNH.WriteEDIs.Add(loc);

						DTM dtmDate = new DTM(UNB.UNA);
						dtmDate.C507.QualifiantDeLaDateOuHeureOuPeriode = "356";
						dtmDate.C507.DateOuHeureOuPeriode = string.Format("{0:yyyyMMdd}", Convert.ToDateTime(oSql[0]));
						dtmDate.C507.QualifiantDuFormatDeLaDateOuHeureOuPeriode = "102";
						_UNH.WriteEDIs.Add(dtmDate);
					}
					// Updated on every row, whether or not it changed, so the next row is compared
					// with this one.
					NoMagRPT = Magasin;
					DateRPT = string.Format("{0:yyyyMMdd}", Convert.ToDateTime(oSql[0]));


					LIN lin = new LIN(UNB.UNA);
					// The line number is the running UNB.Cpt. For example, the third kept row of
					// the interchange gives "3".
					lin.NumeroDeLigne = UNB.Cpt.ToString();
					lin.C212.CodeDeLObjet = Convert.ToString(oSql[1]).Trim();
					lin.C212.TypeDeCodeDeLObjet = "EN";
					_UNH.WriteEDIs.Add(lin);

					// An RFF is added only when the store has a non-empty CodeVte_FG.
					if (_DMagasin[NoMag].CodeVte_FG != "")
					{
						RFF rff = new RFF(UNB.UNA);
						rff.C506.QualifiantDeLaReference = "PQ";
						rff.C506.NumeroDeLaReference = _DMagasin[NoMag].CodeVte_FG;
						_UNH.WriteEDIs.Add(rff);
					}

					decimal ptht = Convert.ToDecimal(oSql[2]);
					decimal taux = Convert.ToDecimal(oSql[3]);
					// A zero taxe1 becomes 1, so the divisions by taux below return the value
					// unchanged instead of dividing by zero.
					if (taux == 0)
						taux = 1;
					decimal Remise = Convert.ToDecimal(oSql[4]);
					decimal ttv = Convert.ToDecimal(oSql[5]);
					// Query excludes qt_vte = 0, so Math.Abs(Qte) is at least 1 for these rows.
					int Qte = Convert.ToInt32(oSql[6]);

					PRI pri = new PRI(UNB.UNA);
					pri.C509.QualifiantDuPrix = "AAA";
					// Net of discount, divided by taux, per unit. For example, ptht 120, Remise
					// 20, taux 1.25, Qte -2 gives 100 / 1.25 / 2 = 40. Absolute values keep every
					// price positive for negative quantities, so the sign appears only in QTY.
					pri.C509.Prix = UNB.UNA.StringDecimal((Math.Abs(ptht - Remise) / taux) / Math.Abs(Qte));
					pri.C509.QualifiantDuTypeDePrix = "RTP";
					_UNH.WriteEDIs.Add(pri);

					PRI pri1 = new PRI(UNB.UNA);
					pri1.C509.QualifiantDuPrix = "NTP";
					// The same per-unit net without dividing by taux. In the example above: 100 /
					// 2 = 50.
					pri1.C509.Prix = UNB.UNA.StringDecimal((Math.Abs(ptht - Remise) / Math.Abs(Qte)));
					pri1.C509.QualifiantDuTypeDePrix = "RTP";
					_UNH.WriteEDIs.Add(pri1);

					PRI pri2 = new PRI(UNB.UNA);
					pri2.C509.QualifiantDuPrix = "AAB";
					// AAB is the absolute pv. GRP below divides it by taux, so pv 150 with taux
					// 1.25 gives 120.
					pri2.C509.Prix = UNB.UNA.StringDecimal(Math.Abs(ttv));
					pri2.C509.QualifiantDuTypeDePrix = "RTP";
					_UNH.WriteEDIs.Add(pri2);

					PRI pri3 = new PRI(UNB.UNA);
					pri3.C509.QualifiantDuPrix = "GRP";
					pri3.C509.Prix = UNB.UNA.StringDecimal((Math.Abs(ttv)) / taux);
					pri3.C509.QualifiantDuTypeDePrix = "RTP";
					_UNH.WriteEDIs.Add(pri3);

					QTY qty = new QTY(UNB.UNA);
					qty.C186.QualifiantDeQuantite = "153";
					// The quantity keeps its sign, so -2 is written as "-2".
					qty.C186.Quantite = Qte.ToString();
					qty.C186.QualifiantDeLUniteDeMesure = "PCE";
					_UNH.WriteEDIs.Add(qty);

					// The X47 party is added only when the store has a non-empty Code_X47. It
					// comes after QTY inside the line group.
					if (_DMagasin[NoMag].Code_X47 != "")
					{
						NAD nad = new NAD(UNB.UNA);
						nad.QualifiantDeLIntervenant = "X47";
						nad.C082.IdentificationDeLintervenant = _DMagasin[NoMag].Code_X47;
						nad.C082.OrganismeResponsableDeLaListeDeCodes = "ZZZ";
						_UNH.WriteEDIs.Add(nad);
					}
				}
			}
		}

		/// <summary>
		/// Selects sales details for the configured stores, brands and supplier, dated from _Date
		/// minus XJouDebut days through _Date.
		/// </summary>
		protected override string Query()
		{
			DateTime dateDuVendreDi = _Date.AddDays(-_ParamExportEdi.CronArgsExportEDI.XJouDebut);

			StringBuilder sql = new StringBuilder();
			sql.Append("SELECT d.date_vte, MAX(co.code), d.pvt, d.taxe1, d.remise, d.pv, d.qt_vte, a.no_magasin, m.no_marque ");
			sql.Append("FROM detvte AS d ");
			sql.Append("LEFT JOIN article AS a ON(d.no_article = a.no_article) ");
			sql.Append("LEFT JOIN critmod AS c ON(c.no_critmod = a.no_critmod) ");
			sql.Append("LEFT JOIN modele AS m ON(c.no_modele = m.no_modele) ");
			sql.Append("LEFT JOIN lienfourmarque AS lfm ON(m.no_marque = lfm.no_marque) ");
			sql.Append("LEFT JOIN critcode AS cc ON(cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) ");
			// Only codes of type 1 take part in the join.
			sql.AppendFormat("LEFT JOIN code AS co ON(cc.no_code = co.no_code AND co.type = '{0}') ", 1);
			// The WHERE conditions on m, c and lfm also drop rows where those LEFT JOINs matched
			// nothing, because comparisons with NULL are never true.
			sql.AppendFormat("WHERE m.quarantaine = 0 AND c.quarantaine = 0 AND d.no_critmod IS NOT NULL AND a.no_magasin IN({0}) AND lfm.no_fournisseur = '{1}' ", StringSQL.GenerationIN(_Magasin), _ParamExportEdi.CronArgsExportEDI.No_Fournisseur);
			// Placeholder {2} is the window start and {1} is the end, so both bounds are included.
			sql.AppendFormat("AND m.no_marque  IN({0}) AND d.date_vte >= '{2}' AND d.date_vte <= '{1}' AND d.qt_vte <> 0 ", StringSQL.GenerationIN(_Marque), StringSQL.FormatSQLDate(_Date), StringSQL.FormatSQLDate(dateDuVendreDi));
			// Grouping by d.no_detvte keeps each sales detail as its own row. MAX(co.code) picks
			// one code when several match.
			sql.Append("GROUP BY d.date_vte, d.pvt, d.taxe1, d.remise, d.pv, d.qt_vte, d.no_detvte, a.no_magasin, m.no_marque ");
			// Details with no matching type-1 code are left out.
			sql.Append("HAVING MAX(co.code) is not null ");
			// Brand comes first for the message break in Enregistrement. Date and then store feed
			// its LOC/DTM change check.
			sql.Append("ORDER BY m.no_marque, d.date_vte, a.no_magasin ");

			return sql.ToString();
		}
	}
}
