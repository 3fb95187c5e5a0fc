/* Stand-in for OpenEdge prodict/load_df.p (stubs/openedge): loads the .df named by its
   parameter into the connected database, writing <ldbname>.e in the working directory only
   when objects are rejected. The stand-in _progres.exe carries out the load itself when a
   program RUNs this procedure; the file is here for the install inventory (discover). */
DEFINE INPUT PARAMETER df-file-name AS CHARACTER NO-UNDO.
