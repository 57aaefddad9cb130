/*
 * Response carries a call's result or error text, both fixed at construction. HasError is true
 * whenever the error text is non-empty, and Value may then hold default(T).
 */
using System.Linq.Expressions;

namespace Telvevan.Core
{
    public class Response<T>
    {
        private string _error;
        private T _value;

        public Response(T value = default(T), string error = null)
        {
            this._error = error;
            this._value = value;
        }

        public bool HasError
        {
            get { return !string.IsNullOrEmpty(this._error); }
        }

        public string Error
        {
            get { return this._error; }
        }

        public T Value
        {
            get { return this._value; }
        }
    }
}
