/*
 * Exporter contract exposing one call to mark everything for resync.
 */
namespace sydaZo.PrestaShop.Exporters
{
    public interface IPrestaShopExporter
    {
        void MarkForResyncAll();
    }
}
