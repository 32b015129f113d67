// Stand-in for the platform's information-model assembly locator: the assembly beside which the information-model
// data files (Data/InformationModels/...) are shipped.
using System.Reflection;

namespace Zentevik.EvvaVex.Private.InformationModels
{
    public static class InfoModelResourceLocator
    {
        public static readonly Assembly assembly = typeof(InfoModelResourceLocator).Assembly;
    }
}
