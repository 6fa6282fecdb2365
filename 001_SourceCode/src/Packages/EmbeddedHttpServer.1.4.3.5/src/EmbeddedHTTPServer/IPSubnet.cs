using System.Net;

namespace EmbeddedHttpServer
{
    /// <summary>Sous-réseau IPv4 d'une de nos cartes : son adresse et son masque.</summary>
    public class IPSubnet
    {
        public readonly IPAddress Address;
        readonly byte[] _Network, _Mask;

        public IPSubnet(IPAddress address, IPAddress ipv4Mask)
        {
            Address = address;
            _Mask = (ipv4Mask ?? IPAddress.Broadcast).GetAddressBytes();
            _Network = address.GetAddressBytes();
            for (int i = 0; i < _Network.Length; i++) _Network[i] &= _Mask[i];
        }

        /// <summary>Vrai si l'adresse (IPv4) est sur ce sous-réseau.</summary>
        public bool IsOnSubnet(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            if (b.Length != _Network.Length) return false;
            for (int i = 0; i < b.Length; i++)
                if ((b[i] & _Mask[i]) != _Network[i]) return false;
            return true;
        }
    }
}
