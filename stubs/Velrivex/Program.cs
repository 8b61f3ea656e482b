// Stand-in for the game Velrivex: it only shows that the launcher started it.
Console.WriteLine("Velrivex (jeu de remplacement) a démarré.");
Console.WriteLine("Appuyez sur Entrée pour quitter.");
Console.ReadLine();
