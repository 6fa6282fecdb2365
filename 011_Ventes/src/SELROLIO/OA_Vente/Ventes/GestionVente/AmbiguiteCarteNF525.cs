/*
 * Shows the customer cards in the list control bClassWrite and lets the user pick one. Select
 * raises EventSelect with the chosen card, then closes the window. Cancel only closes it.
 */
using torbeZo;
using ralrifen_Ventes;
using TemplateObjet;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Listes;

namespace Ventes.GestionVente
{
    public partial class AmbiguiteCarteNF525
    {

        List<MetierCarteClient> _Cartes;

        public AmbiguiteCarteNF525(List<MetierCarteClient> Cartes, MetierJourneeVente MetierJourneeVente)
		{
            // InitializeComponent must run first because it creates bClassWrite, which the next
            // lines configure.
            InitializeComponent();

                        _Cartes = Cartes;

            bClassWrite.MetierJourneeVente = MetierJourneeVente;
            bClassWrite.Liste = Cartes;
		}

        public class EventArgsCarte : EventArgs
        {
            public MetierCarteClient Parametre;
            public EventArgsCarte(MetierCarteClient Parametre)
            {
                this.Parametre = Parametre;
            }
        }



        public event EventHandler<EventArgsCarte> EventSelect;


		

        #region Gestion fenetre


		/// <summary>
		/// Bouton annuler : ferme la fenêtre
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        private void vAnnuler_Click(object sender, EventArgs e)
		{
            this.Close();
        }

		/// <summary>
		/// Bouton sélectionner : transmet la carte choisie puis ferme la fenêtre
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        private void vSelect_Click(object sender, EventArgs e)
		{

            if (bClassWrite.SelectValide())
            {
                // The card is taken from the selected item's data at index Columns.Count and cast
                // to MetierCarteClient. Any other object stored there would throw
                // InvalidCastException.
                MetierCarteClient m = (MetierCarteClient)bClassWrite.Items[bClassWrite.Selected].data[bClassWrite.Columns.Count].donnee;
                if (EventSelect != null)
                {
                    EventSelect(this,new EventArgsCarte(m));
                }

            }
            // Close runs even when SelectValide fails, so the window can close without EventSelect
            // being raised.
            this.Close();
        }
        #endregion
    }



}
