// Stand-in: to be written (see the csproj's comment).
