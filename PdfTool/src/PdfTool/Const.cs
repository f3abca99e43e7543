/*
 * Holds one shared string constant, a placeholder token wrapped in percent signs.
 */
namespace pdftool
{
    public class Const
    {
        public const string PAGE_NUMBER_PLACEHOLDER = "%pdftool_page_number%";
    }
}
