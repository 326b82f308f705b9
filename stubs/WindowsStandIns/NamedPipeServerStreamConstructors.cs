// Stand-in for NamedPipeServerStreamConstructors, whose package no registry here serves. It
// creates the pipe server with the given arguments; a pipe here is a Unix socket, which takes no
// Windows access rules, so the PipeSecurity and the additional access rights are not applied.
namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamConstructors
    {
        public static NamedPipeServerStream New(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity, HandleInheritability inheritability, PipeAccessRights additionalAccessRights)
        {
            return new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        }
    }
}
