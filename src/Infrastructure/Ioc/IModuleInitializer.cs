/*
 * Contract for a module setup step run through a parameterless Initialize.
 */
namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ioc
{
    public interface IModuleInitializer
    {
        void Initialize();
    }
}
