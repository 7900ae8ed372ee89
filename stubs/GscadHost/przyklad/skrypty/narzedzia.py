# Przyklad: drugi skrypt startowy profilu.
print("narzedzia.py: wczytano")
