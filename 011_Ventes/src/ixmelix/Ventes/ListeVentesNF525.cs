using System;
using System.Windows.Forms;
using AvControls;
using WinFormsLS;
using VentesObjets;
using ProtConcert ;
using GestionStockObjets;
using RepCommon;
using VBRichEdit;
using CompteutilObjets;
using GraphStatObjets;
using Outils;
using VIEAvance.VFTPFile;
using VentesCount;
using VAvance.PLIS;
using Microsoft.VisualBasic;
using VAvance.Import;
using FicheStockEv;
using VIEAvance.VExport ;
using VIEAvance.VImport ;
using VRepVentes;
using AvCodeBarres;
using VRepStocks;
using VBRepStock;
using System.Collections.Generic;
using VBRepVentes;
using CronDesigner.Model ;
using vavance.classCodePostaux;
using VBRepGene;
using VSEditDocuments;
using RepMetier;
using TemplateRecord;
using VAvance.VAFCompta;
using VAvance.PGPG;
using IMailer;
using AlbumPhotos;
using Microsoft.SqlServer.Server;
using VAvance.Invoice;
using Generaux;
using AvTextBox;
using Reparation;
using ImpressionDirect;
using TemplateObjet;
using VPIU_Ventes;
using TelesaleLink;
using VBRepObjets;
using LectureCodeBarres;
using VAvance.AvViHub;
using VAvance.RepeteurClassicAlbum;
using IOLicence;
using AlbumPhotoObjets;
using VUnitaire;
using DesignProgress;
using AvSQLSRepository;
using Outils.Data.SQLServer;
using VMetier;
using VEditWord;
using Prospection;
using AgendaK6;
using Port;
using AvForm;
using VITrace;
using VRepMetier;
using GestionStock;
using ChangePrices;
using EAN128;
using ClientFEINetier;
using VAvance.EtatImprimableObjets;
using VBVentes;
using VBVentesObject;
using VVentes;
using Agenda;
using VBClients;
using PluginsControl;
using VBVentesCount;
using VBGetsionVte;
using VBRepGestionStock;

namespace Ventes
{
	//** ListeVentesNF525
	public partial class ListeVentesNF525 : VForm
	{
		private class _Ligne
		{
			public string No_LigVte = "";
			public List<_Reg> Regs = new List<_Reg>();
		}

		private class _Reg
		{
			public decimal Rg;
			public string Type = "";
		}
	}
}
