/*
 * Declares the one hook a module uses to set itself up from a shared ModuleContext.
 */
using SkolskaNaplata.Application;

namespace SkolskaNaplata.Modules;

public interface IApplicationModule
{
    void Initialize(ModuleContext context);
}
