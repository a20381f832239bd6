/*
 * Declares GenericResp, a reply that adds nothing to ProcessingInfoBase.
 */
using XmlManagedMsg;

namespace CVGuiMsg
{
    public class GenericResp : ProcessingInfoBase { }
}
