/*
 * Declares a renderer that draws from a RendererContext and reports which data types it supports.
 */
using System;
using System.Threading.Tasks;

namespace Telvevan.Core
{
    public interface IReportRenderer
    {
        Task Render(RendererContext context);

        bool IsSupport(Type type);
    }
}
