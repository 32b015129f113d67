// Stand-in for the platform's information model: attributes it adds to stored objects on its own (private group 3003).
namespace Zentevik.EvvaVex.Private.Interfaces.InformationModels
{
    public enum ImplicitDORLELIOAttribute : uint
    {
        /// <summary>The SOP instance UID suggested for an object that is stored again.</summary>
        SuggestedSOPInstanceUID = 0x30031001
    }
}
