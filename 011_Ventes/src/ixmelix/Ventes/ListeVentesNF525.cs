/*
 * Declares, inside the partial ListeVentesNF525 form, two private holders: a line keyed by a
 * string, each owning a list of _Reg entries.
 */
using System;
using System.Windows.Forms;
using ProtConcert ;
using RepCommon;
using Microsoft.VisualBasic;
using System.Collections.Generic;
using RepMetier;
using TemplateRecord;
using Microsoft.SqlServer.Server;
using AvTextBox;
using ImpressionDirect;
using TemplateObjet;
using LectureCodeBarres;
using IOLicence;
using DesignProgress;
using Port;
using AvForm;

namespace Ventes
{
	//** ListeVentesNF525
	public partial class ListeVentesNF525 : VForm
	{
		private class _Ligne
		{
			public string No_LigVte = "";
			/// <summary>
			/// Created empty with each _Ligne, so entries can be added at once without a null
			/// check.
			/// </summary>
			public List<_Reg> Regs = new List<_Reg>();
		}

		private class _Reg
		{
			public decimal Rg;
			public string Type = "";
		}
	}
}
