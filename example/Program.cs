using System;

namespace CRM2ORCH.Example
{
    /// <summary>
    /// Does the runbook's part: calls the method named by the first argument on a new Get or
    /// Update, with the other arguments as its inputs, and writes the returned text.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            string message = string.Empty;
            switch (args[0])
            {
                case "getEntityByGuid":
                    message = new Get().getEntityByGuid(args[1], args[2]);
                    break;
                case "getEntityAttributes":
                    message = new Get().getEntityAttributes(args[1]);
                    break;
                case "getEntities":
                    message = new Get().getEntities(args[1], args[2], args[3]);
                    break;
                case "getAllEntities":
                    message = new Get().getAllEntities();
                    break;
                case "updateEntityByGuid":
                    message = new Update().updateEntityByGuid(args[1], args[2], args[3], args[4]);
                    break;
            }
            Console.Write(message);
        }
    }
}
