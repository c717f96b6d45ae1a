/*
 * The contract every command follows: output, parsed parameters, SMO builder.
 */
namespace smoscript
{
    interface ICommand
    {
        void Execute(Output output, Parameters p, SmoBuilder smo);
    }
}
