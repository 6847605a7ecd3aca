/*
 * Defines a name and text value pair that describes one aspect of an exception, and
 * ExceptionDetails, the list type BaseException keeps them in. A Locator value is stored as its
 * ToString text, and a null locator leaves Value null. Only the constructors or subclasses can set
 * either property.
 */
namespace Solrovex.Kernel
{
    public class ExceptionDetail
    {
        private string _Name;
        private string _Value;

        protected ExceptionDetail()
        {
        }

        public ExceptionDetail(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public ExceptionDetail(string name, Locator locator)
        {
            this.Name = name;
            this.Value = locator != null ? locator.ToString() : null;
        }

        public string Name
        {
            get => _Name;
            protected set
            {
                _Name = value;
            }
        }

        public string Value
        {
            get => _Value;
            protected set
            {
                _Value = value;
            }
        }
    }

    public class ExceptionDetails : KernelList<ExceptionDetail>
    {
        public ExceptionDetails()
        {
        }
    }
}
