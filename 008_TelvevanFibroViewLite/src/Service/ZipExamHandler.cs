/*
 * Base for zip-entry handlers: subclasses supply a type and Handle logic, and report 99 as
 * ExecuteOrder unless they override it.
 */
using Telvevan.Core;
using System;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;

namespace Telvevan.FibroViewLite.Service
{
    public abstract class ZipExamHandler : IZipExamHandler
    {
        public abstract HandlerType Type { get; }
        public abstract Task Handle(LoadContext context);
        public virtual int ExecuteOrder => 99;
    }
}
