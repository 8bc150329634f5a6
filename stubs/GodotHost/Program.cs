/*
 * Stand-in for the Godot engine's host: creates the game's root node and runs it in the stand-in's
 * main loop with the command-line arguments, standard input and standard output.
 */
return Godot.SceneTree.Run(new GalvaRa.Client.Game(), args, System.Console.In, System.Console.Out);
