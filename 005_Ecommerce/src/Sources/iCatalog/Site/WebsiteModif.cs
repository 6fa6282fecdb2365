/*
 * Builds a redirection file for moving the current site's links to PrestaShop, inside a background
 * treatment with progress tracing. The worker first copies the site's links with CopySite and then
 * converts them with ConvertURL2PrestaShop. It then moves the resulting file to a zip on the
 * desktop. On success, a message gives the file name.
 */
using System;
using System.Windows.Forms;
using LienSGBDM;
using RepGestionBase;
using TemplateObjet;
using AvControl;
using Parametre;
using System.IO;
using LienSGBDM.Traitements;
using RepCommon;
using DesignProgress;
using IOLicence;
using sydaZo.GARLEVEX;

namespace iCatalog.ManageWebsites
{	
	public partial class WebsiteModif : TemplateRecord.RecordSQLObject
    {

        // Re-génère les redirections pour PrestaShop
        //***************************************************************************
        public void RegenerateRedirections(long noPrestaShop)
        //***************************************************************************
        {
            // Set inside the worker. It stays null if the work fails before the move, and then no
            // message is shown.
            string fichierResultat = null;
            TraceManager manager = new TraceManager();
            TraitmentSingle traitment = new TraitmentSingle(delegate(Traitment src, ProgressStats stats)
            {
				// Détermination des produits concernés
                var ctxt = new ContexteFrontEnd((TemplateObjet.ProgressTraitment)src);
				// Copie les liens existants dans Site_conversion puis les transforme en nouvelles redirections
                ipsSite.CopySite(ctxt, Convert.ToInt64(this._Reference), noPrestaShop);
                // Returns the path of the file that was produced. That file is moved, not copied,
                // so it no longer exists at its first location.
                var fichierSource = ipsSite.ConvertURL2PrestaShop(ctxt, Convert.ToInt64(this._Reference), noPrestaShop);

                // Construit un zip pour l'export
                fichierResultat = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "redirection-ips-" + (SGBDM.Replicateur.CurrentLicence != null ? SGBDM.Replicateur.CurrentLicence.LicenceID : SGBDM.ListeConnexions.BDD_UID) + ".zip");
                // File.Move fails when the target already exists, so an earlier zip with the same
                // name is deleted first. The name ends with the licence ID, or with BDD_UID when
                // there is no current licence.
                Directory.CreateDirectory(Path.GetDirectoryName(fichierResultat));
                File.Delete(fichierResultat);
                File.Move(fichierSource, fichierResultat);
            });
            // Reports success only. ExceptionHandled is left unchanged here, so errors are not
            // handled in this handler.
            traitment.OnProgressFinish += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                // Si aucune erreur n'a lieu, alors le fichier a été créé correctement.
                if (Error == null && fichierResultat != null)
                {
                    MessageBox.Show(
                        String.Format("La construction du fichier de redirection est terminée. Ce dernier a été sauvé sur votre bureau sous le nom «{0}».", Path.GetFileName(fichierResultat)),
                        "Terminé !", 
                        MessageBoxButtons.OK
                    );
                }
            };
            manager.StartTrace(traitment, this, true);
        }
	}
}
