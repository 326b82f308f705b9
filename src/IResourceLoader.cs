/*
 * Declares loading the resources that match a given ending, returned as a string array.
 */
namespace TransferAgentService {
    interface IResourceLoader {
        string[] LoadResourcesEndingWith(string ending);
    }
}
