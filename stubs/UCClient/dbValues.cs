// Stands in for the UC Server's client library, which can't be had: the values of an update,
// e.g. "Filename=...,Online=1", kept as their text.
namespace UCClient
{
    public class dbValues
    {
        private string text;

        public dbValues(string text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
