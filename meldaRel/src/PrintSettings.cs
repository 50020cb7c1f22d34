/*
 * Holds six print flags, all false by default, and EnableAll turns every one of them on.
 */
namespace meldaRel
{

    public class PrintSettings
    {
        public bool printParent = false;
        public bool printFormsSignatures = false;
        public bool printPDFSignatures = false;
        public bool printExamDrawings = false;
        public bool printBurnAnnotations = false;
        public bool printStandardSignatures = false;


        /// <summary>
        /// Sets all six flags to true; no method here turns them back off, so callers clear fields
        /// directly.
        /// </summary>
        public void EnableAll()
        {
            printParent = true;
            printFormsSignatures = true;
            printPDFSignatures = true;
            printExamDrawings = true;
            printBurnAnnotations = true;
            printStandardSignatures = true;
        }
    }
}
