// Stands in for the UC Server's client library, which can't be had: the filter of an update,
// e.g. "Id=...", kept as its text.
namespace UCClient
{
    public class dbFilter
    {
        private string text;

        public dbFilter(string text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
