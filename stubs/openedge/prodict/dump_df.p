/* Stand-in for OpenEdge prodict/dump_df.p (stubs/openedge): dumps the definitions of the
   given tables ("ALL" for every table) of the connected database to a .df file. The stand-in
   _progres.exe carries out the dump itself when a program RUNs this procedure; the file is
   here for the install inventory (discover). */
DEFINE INPUT PARAMETER file-name AS CHARACTER NO-UNDO.
DEFINE INPUT PARAMETER df-file-name AS CHARACTER NO-UNDO.
DEFINE INPUT PARAMETER code-page AS CHARACTER NO-UNDO.
