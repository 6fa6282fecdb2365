/*
 * Combines security clauses into OR and AND nodes so that a policy becomes a tree; Parser builds
 * these trees and can append to an existing node through Add. Both node types keep their
 * components in insertion order and skip null ones. They evaluate components left to right with
 * short-circuit and render their documentation as a nested HTML list by recursing into each
 * component.
 */
using EmbeddedHttpServer.Core;
using System.Collections.Generic;

namespace WebServiceCore.SecurityPolicy.Model
{
    public class PolicyOR : PolicySecurity
    {
        private List<PolicySecurity> _Composantes = new List<PolicySecurity>();

        public PolicyOR(params PolicySecurity[] composantes)
        {
            if (composantes != null)
            {
                foreach (var cp in composantes)
                    Add(cp);
            }
        }

        /// <summary>
        /// Returns true at the first passing component, so later components, and any lazy fetch of
        /// user rights they would trigger, are never evaluated; an empty OR denies access.
        /// </summary>
        public override bool Check(PHCAPISecurityEnvironment secEnv)
        {
            foreach(PolicySecurity sec in _Composantes)
            {
                if (sec.Check(secEnv)) return true;
            }
            return false;
        }

        public override void BuildDocumentation(HttpResponse response)
        {
            response.Write("au moins une des conditions suivantes doit être vérifiée&nbsp;: ");
            response.Write("<ul>");
            foreach(var comp in _Composantes)
            {
                response.Write("<li>");
                comp.BuildDocumentation(response);
                response.Write("</li>");
            }
            response.Write("</ul>");
        }

        public void Add(PolicySecurity composante)
        {
            if (composante != null)
                _Composantes.Add(composante);
        }
    }

    public class PolicyAND : PolicySecurity
    {
        private List<PolicySecurity> _Composantes = new List<PolicySecurity>();

        public PolicyAND(params PolicySecurity[] composantes)
        {
            if (composantes != null)
            {
                foreach (var cp in composantes)
                    Add(cp);
            }
        }

        /// <summary>
        /// Stops at the first failing component, and an AND with no components grants access; for
        /// example, AND(admin, id) for a non-admin returns false without checking id.
        /// </summary>
        public override bool Check(PHCAPISecurityEnvironment secEnv)
        {            
            foreach (var sec in _Composantes)
            {
                if (!sec.Check(secEnv))
                    return false;
            }
            return true;
        }

        public override void BuildDocumentation(HttpResponse response)
        {
            response.Write("la totalité des conditions suivantes doivent être vérifiées&nbsp;: ");
            response.Write("<ul>");
            foreach (var comp in _Composantes)
            {
                response.Write("<li>");
                comp.BuildDocumentation(response);
                response.Write("</li>");
            }
            response.Write("</ul>");
        }

        public void Add(PolicySecurity composante)
        {
            if (composante != null)
                _Composantes.Add(composante);
        }
    }
}
